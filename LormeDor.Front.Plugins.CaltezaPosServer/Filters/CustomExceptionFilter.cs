/*
 * Web API exception filter: when an action has thrown, it logs the request URI and HTTP method
 * together with the exception through the plugin log, then defers to the base handling.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Web.Http.Filters;
using Resto.Front.Api.V5;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Filters
{
    [ExcludeFromCodeCoverage]
    public class CustomExceptionFilter : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext context)
        {
           if (context.Exception != null)
                PluginContext.Log.Error($"Exception at uri: {context.Request.RequestUri}, method: {context.Request.Method}", context.Exception);

            base.OnException(context);
        }
    }
}
