/*
 * Sets up one till, loyalty service and plug-in for all test classes of the plugin collection, and
 * gives those classes helpers for calling the plug-in's HTTP API. The fixture fills the till from
 * till.json, hands it to the static PluginContext, starts the loyalty service and only then
 * creates the plug-in. Tests reach everything through PluginTests, which sends blocking requests,
 * parses JSON answers and polls the orders the loyalty service received; the recording log set as
 * PluginContext.Log keeps every line so tests can search it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using LoyaltyService;
using LormeDor.Front.Plugins.CaltezaPosServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Orders;
using Xunit;

namespace CaltezaPosServer.Tests
{
    /// <summary>
    /// The till filled from the example's data file, the loyalty service and the plug-in, started
    /// once for all tests, as the till starts them.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        /// <summary>
        /// Fixed ids that request bodies send as the table and the bonus payment type; the
        /// bonus-order test expects the created order at TableId.
        /// </summary>
        public static readonly Guid TableId = Guid.Parse("7d3f4a10-0001-4e6b-8c1a-000000000001");
        public static readonly Guid BonusPaymentTypeId = Guid.Parse("a1b2c3d4-0003-4f00-9000-000000000003");

        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public PluginFixture()
        {
            // Mono's self-host keeps a pool thread for each waiting receive, also after a restart
            // of the plug-in: more threads at hand keep later calls from waiting for new ones.
            ThreadPool.SetMinThreads(32, 32);
            // Each run gets a fresh data folder under the temp path, so files from an earlier run
            // are not read back; Dispose deletes it.
            Till = new Till(Path.Combine(Path.GetTempPath(), "calteza-tests-" + Guid.NewGuid()));
            JsonConvert.PopulateObject(File.ReadAllText(Path.Combine(BaseDirectory, "till.json")), Till);
            PluginContext.Operations = Till;
            PluginContext.Notifications = Till;
            PluginContext.Integration = Till;
            PluginContext.Log = Log;
            StartLoyaltyService();
            Plugin = new CaltezaPosServerPlugin();
        }

        public Till Till { get; }
        public RecordingLog Log { get; } = new RecordingLog();
        public LoyaltyServer LoyaltyService { get; private set; }
        public CaltezaPosServerPlugin Plugin { get; private set; }
        public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri("http://localhost:9042/") };

        public string DataFile(string name) => Path.Combine(Till.GetDataStorageDirectoryPath(), name);

        /// <summary>
        /// Each call creates a new server and replaces the property, so callers dispose the old one
        /// first, as the tests that stop the service do; its orders file lies in the till's data
        /// folder.
        /// </summary>
        public void StartLoyaltyService() =>
            LoyaltyService = new LoyaltyServer("http://localhost:9043/", Path.Combine(BaseDirectory, "cards.json"), DataFile("loyaltyOrders.json"));

        public void RestartPlugin()
        {
            // The old plug-in is disposed before the new one is created; tests use the restart to
            // check what a new instance reads back from the data files.
            Plugin.Dispose();
            Plugin = new CaltezaPosServerPlugin();
        }

        public void Dispose()
        {
            Plugin.Dispose();
            LoyaltyService.Dispose();
            Directory.Delete(Till.GetDataStorageDirectoryPath(), true);
        }
    }

    public sealed class RecordingLog : ILog
    {
        /// <summary>
        /// A concurrent queue, since lines may be added from other threads while a test enumerates
        /// them.
        /// </summary>
        public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

        public void Info(string message) => Lines.Enqueue(message);

        public void Warn(string message) => Lines.Enqueue(message);

        /// <summary>
        /// The exception's message is appended after a space, so an error line still starts with
        /// the message text, which is what the error-logging test matches.
        /// </summary>
        public void Error(string message, Exception exception) => Lines.Enqueue(message + " " + exception.Message);
    }

    /// <summary>
    /// xUnit creates one PluginFixture for the whole collection and disposes it at the end; tests
    /// of one collection run one after another, which the shared state relies on.
    /// </summary>
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }

    /// <summary>Calls of the plug-in's HTTP API and looks at what the loyalty service received.</summary>
    [Collection("plugin")]
    public abstract class PluginTests
    {
        protected PluginTests(PluginFixture fixture)
        {
            Fixture = fixture;
        }

        protected PluginFixture Fixture { get; }
        protected Till Till => Fixture.Till;

        protected HttpResponseMessage Send(HttpMethod method, string uri, object body = null)
        {
            var request = new HttpRequestMessage(method, uri);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return Fixture.Http.SendAsync(request).Result;
        }

        protected JObject Json(HttpResponseMessage response) => JObject.Parse(response.Content.ReadAsStringAsync().Result);

        protected void AssertAnswer(HttpStatusCode status, string message, HttpResponseMessage response)
        {
            Assert.Equal(status, response.StatusCode);
            Assert.Equal(message, (string)Json(response)["Message"]);
        }

        protected HttpResponseMessage BindCard(IOrder order, string card) => Send(HttpMethod.Get, $"orders/{order.Id}/bindcard/{card}");

        protected HttpResponseMessage BoundCard(IOrder order) => Send(HttpMethod.Get, $"orders/{order.Id}/bindedcard");

        protected HttpResponseMessage Pay(IOrder order, decimal sum) =>
            Send(HttpMethod.Post, "orders/pay", new { OrderId = order.Id, PaymentTypeId = PluginFixture.BonusPaymentTypeId, Sum = sum });

        protected JObject WaitForPostedOrder(IOrder order)
        {
            JObject posted = null;
            // The lambda assigns on every poll, and WaitFor evaluates the condition once more
            // after its loop, so posted holds the result of that final check.
            WaitFor(() => (posted = PostedOrder(order)) != null);
            return posted;
        }

        protected JObject PostedOrder(IOrder order)
        {
            lock (Fixture.LoyaltyService.Orders)
                return Fixture.LoyaltyService.Orders.FirstOrDefault(o => (string)o["number"] == order.Number.ToString());
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, then asserts the condition once
            // more so that a timeout fails the test.
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }
    }
}
