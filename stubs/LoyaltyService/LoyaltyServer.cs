// Stand-in for the loyalty service (an HTTP server that can't be had here): looks cards up in a
// JSON file, keeps in a file and prints the orders it is sent (refusing one it already holds), and answers
// returns of the orders it holds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LoyaltyService
{
    public sealed class LoyaltyServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<JObject> _cards;
        private readonly string _ordersFile;

        /// <summary>Orders received are kept in ordersFile, so a return finds them after a restart.</summary>
        public LoyaltyServer(string prefix, string cardsFile, string ordersFile)
        {
            _cards = JArray.Parse(File.ReadAllText(cardsFile)).Cast<JObject>().ToList();
            _ordersFile = ordersFile;
            if (File.Exists(ordersFile))
                Orders.AddRange(JArray.Parse(File.ReadAllText(ordersFile)).Cast<JObject>());
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Listen);
        }

        /// <summary>Orders received by POST orders.</summary>
        public List<JObject> Orders { get; } = new List<JObject>();

        /// <summary>Numbers of the orders whose return was asked for.</summary>
        public List<string> Returns { get; } = new List<string>();

        public void Dispose() => _listener.Close();

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                lock (Orders)
                    Handle(context.Request, context.Response);
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var query = request.QueryString;
            var resource = request.HttpMethod + " " + request.Url.AbsolutePath.Trim('/');
            if (resource == "GET cards")
            {
                var card = query["number"] != null
                    ? _cards.FirstOrDefault(c => (string)c["Number"] == query["number"])
                    : _cards.FirstOrDefault(c => Guid.TryParse(query["refCard"], out var refCard) && (Guid)c["ref_card"] == refCard);
                Reply(response, card, "Карта не найдена");
            }
            else if (resource == "POST orders")
            {
                var order = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                if (Find((string)order["number"], (DateTime)order["date_closed"]) != null)
                {
                    response.StatusCode = 409;
                    Reply(response, new JObject { ["message"] = "Заказ уже получен" });
                    return;
                }
                Orders.Add(order);
                File.WriteAllText(_ordersFile, new JArray(Orders).ToString());
                Console.WriteLine("Получен заказ: " + order);
                Reply(response, new JObject { ["message"] = "Заказ принят" });
            }
            else if (resource == "GET orders")
            {
                Returns.Add(query["number"]);
                var order = Find(query["number"], DateTime.Parse(query["dateClosed"], CultureInfo.InvariantCulture));
                if (order != null)
                    Console.WriteLine($"Возврат заказа №{order["number"]} от {query["dateClosed"]}");
                Reply(response, order, "Заказ не найден");
            }
            else
                Reply(response, null, "Неизвестный запрос");
        }

        private JObject Find(string number, DateTime closeTime) =>
            Orders.FirstOrDefault(o => (string)o["number"] == number && (DateTime)o["date_closed"] == closeTime);

        /// <summary>Answers with the body, or with 404 and the message where there is none.</summary>
        private static void Reply(HttpListenerResponse response, JObject body, string notFoundMessage = null)
        {
            if (body == null)
                response.StatusCode = 404;
            var bytes = Encoding.UTF8.GetBytes((body ?? new JObject { ["message"] = notFoundMessage }).ToString(Formatting.None));
            response.ContentType = "application/json; charset=utf-8";
            // No connection is kept open, so none is left behind when the server stops.
            response.KeepAlive = false;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:9043/";
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            using (new LoyaltyServer(prefix, Path.Combine(directory, "cards.json"), Path.Combine(directory, "orders.json")))
            {
                Console.WriteLine($"Сервис лояльности (стенд) слушает {prefix}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
