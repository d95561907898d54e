/*
 * Health-check endpoint: GET service/ping answers an empty 200 whenever the host is running and
 * routing works.
 */
using System.Web.Http;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Controllers
{
    public class ServiceController : ApiController
    {
        [HttpGet]
        [Route(@"service/ping")]
        public IHttpActionResult Ping()
        {
            return Ok();
        }
    }
}
