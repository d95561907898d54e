/*
 * Starts a self-hosted Web API when the till creates the plug-in, and creates two background parts
 * that react to discounts and to order changes. Their shared state is three order caches, each
 * tied to its own JSON file. The order service behind the orders controller, the discounts worker
 * and the order-change subscriber all get the same cache instances. The constructor waits for the
 * server to open before it creates the worker and the subscriber. Dispose closes the server first
 * and disposes the caches last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Dependencies;
using System.Web.Http.SelfHost;
using LormeDor.Front.Plugins.Calteza.Common.Models;
using LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient;
using LormeDor.Front.Plugins.CaltezaPosServer.Controllers;
using LormeDor.Front.Plugins.CaltezaPosServer.Filters;
using LormeDor.Front.Plugins.CaltezaPosServer.Properties;
using LormeDor.Front.Plugins.CaltezaPosServer.Services;
using LormeDor.Front.Plugins.CaltezaPosServer.Subscribers;
using Resto.Front.Api.V5;

namespace LormeDor.Front.Plugins.CaltezaPosServer
{
    /// <summary>
    /// Плагин, который создает iikoFront: поднимает HTTP API для других терминалов, следит за
    /// скидками и отправляет закрытые и удаленные заказы в сервис лояльности.
    /// </summary>
    public sealed class CaltezaPosServerPlugin : IFrontPlugin
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these instances already exist
        /// when they are handed to the service, the worker and the subscriber.
        /// </summary>
        private readonly OrderCache<LoyaltyCard> _cardBindings = new OrderCache<LoyaltyCard>("cardBindings.json");
        private readonly OrderCache<LoyaltyPayment> _payments = new OrderCache<LoyaltyPayment>("payments.json");
        private readonly OrderCache<CardActivation> _activations = new OrderCache<CardActivation>("activations.json");
        private readonly HttpSelfHostServer _server;
        private readonly DiscountsWorker _discountsWorker;
        private readonly OrderChangedSubscriber _orderChangedSubscriber;

        public CaltezaPosServerPlugin()
        {
            var apiClient = new ApiClient();
            var orderService = new OrderService(_cardBindings, apiClient, _payments, _activations);

            var config = new HttpSelfHostConfiguration(Settings.Default.WebApiAddress);
            // Каждый ожидающий прием запроса держит поток пула; сотни таких по умолчанию
            // замедляют ответы на секунды.
            config.MaxConcurrentRequests = 4;
            // Routes come only from route attributes on the controllers, because no convention
            // routes are added.
            config.MapHttpAttributeRoutes();
            config.Filters.Add(new ValidateModelAttribute());
            config.Filters.Add(new CustomExceptionFilter());
            config.DependencyResolver = new ControllerResolver(apiClient, orderService);
            _server = new HttpSelfHostServer(config);
            // Wait blocks the till's start until the server listens. If opening fails, the
            // exception leaves the constructor, so neither the worker nor the subscriber is
            // created.
            _server.OpenAsync().Wait();

            _discountsWorker = new DiscountsWorker(_cardBindings);
            _orderChangedSubscriber = new OrderChangedSubscriber(_cardBindings, _payments, _activations);
            PluginContext.Log.Info($"Плагин CSC POS Server запущен, HTTP API: {Settings.Default.WebApiAddress}");
        }

        public void Dispose()
        {
            // The server closes before anything else is disposed, so no request can reach a cache
            // through the order service once that cache is disposed.
            _server.CloseAsync().Wait();
            _server.Dispose();
            _discountsWorker.Dispose();
            _orderChangedSubscriber.Dispose();
            _cardBindings.Dispose();
            _payments.Dispose();
            _activations.Dispose();
        }

        /// <summary>
        /// Создает контроллеры с их зависимостями; остальные типы Web API создает сам.
        /// </summary>
        private sealed class ControllerResolver : IDependencyResolver
        {
            private readonly IApiClient _apiClient;
            private readonly IOrderService _orderService;

            public ControllerResolver(IApiClient apiClient, IOrderService orderService)
            {
                _apiClient = apiClient;
                _orderService = orderService;
            }

            /// <summary>
            /// Each request gets a new controller of either known type. Null for any other type
            /// lets Web API create that type in its default way.
            /// </summary>
            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(CardsController))
                    return new CardsController(_apiClient);
                if (serviceType == typeof(OrdersController))
                    return new OrdersController(_orderService);
                return null;
            }

            public IEnumerable<object> GetServices(Type serviceType) => Enumerable.Empty<object>();

            /// <summary>
            /// The resolver itself serves as every request's scope. Its Dispose is empty, so ending
            /// a request disposes neither the client nor the order service, which live as long as
            /// the plug-in.
            /// </summary>
            public IDependencyScope BeginScope() => this;

            public void Dispose()
            {
            }
        }
    }
}
