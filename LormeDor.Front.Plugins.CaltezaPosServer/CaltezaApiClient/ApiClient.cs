/*
 * Wraps HttpClient as the client for the remote loyalty API, with base address, JSON Accept
 * header, timeout and cscId all read from application settings once, at construction. Card lookups
 * send a GET to the cards endpoint, either by card number or by card reference Guid. A 404 becomes
 * null, any other non-200 reply becomes an ApiException holding the server's message, and a 200
 * body is deserialized and its category adjusted. Orders are posted as camelCase JSON, and returns
 * are sent as a GET on orders with number and closing time. GetCard picks the lookup by whether
 * the input parses as a Guid.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading.Tasks;
using LormeDor.Front.Plugins.CaltezaPosServer.Properties;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient
{
    public class ApiClient : HttpClient, IApiClient
    {
        public ApiClient()
        {
            // Captured once, so a settings change takes effect only for clients created
            // afterwards; it is appended to the card and return queries, while posted orders carry
            // their own CscId.
            _cscId = Settings.Default.CscId;
            BaseAddress = new Uri(Settings.Default.ApiPath);
            DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // When a request runs past this limit, HttpClient cancels it and the awaiting call
            // fails with a TaskCanceledException rather than an HttpRequestException.
            Timeout = TimeSpan.FromMilliseconds(Settings.Default.RequestTimeoutMilliseconds);
        }

        public async Task<LoyaltyCardInfo> GetCardByNumber(string cardNumber)
        {
            // The card number is escaped because it is user input placed into a query string; for
            // example, "12&3" becomes "12%263" and stays a single parameter.
            var response = await GetAsync(@"cards?number=" + Uri.EscapeDataString(cardNumber) + @"&cscId=" + _cscId);
            // A missing card is not an error here: null lets callers such as CardsController
            // answer 404 themselves.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                // Expects the error body to be JSON with a Message field, and ApiException keeps
                // both this text and the status code.
                var error   = JsonConvert.DeserializeObject<ErrorMessageFromApi>(content).Message;
                throw new ApiException(response.StatusCode, error);
            }

            var body = await response.Content.ReadAsStringAsync();
            var cardInfo = JsonConvert.DeserializeObject<LoyaltyCardInfo>(body);
            // Runs only on a successful parse, so callers always receive the normalized category.
            CheckAndUpdateCard(cardInfo);
            return cardInfo;
        }

        public async Task<LoyaltyCardInfo> GetCardByGuid(Guid refCard)
        {
            // A Guid formats in its default hyphenated form, so no escaping is needed here.
            var response = await GetAsync(string.Format(@"cards?refCard={0}&cscId={1}", refCard, _cscId));
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                var error = JsonConvert.DeserializeObject<ErrorMessageFromApi>(content).Message;
                throw new ApiException(response.StatusCode, error);
            }

            var body = await response.Content.ReadAsStringAsync();
            var cardInfo = JsonConvert.DeserializeObject<LoyaltyCardInfo>(body);
            CheckAndUpdateCard(cardInfo);
            return cardInfo;
        }

        public async Task PostOrder(CaltezaOrder order)
        {
            // Names without an explicit JsonProperty become camelCase (CscId becomes "cscId",
            // Orderdetails becomes "orderdetails"), and dates are written to whole seconds with no
            // time zone.
            var json = JsonConvert.SerializeObject(order,
                new JsonSerializerSettings
                {
                    DateFormatString = "yyyy-MM-ddTHH:mm:ss",
                    ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                });
            var content  = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await PostAsync("orders", content);
            // Any 2xx status counts as success here, whereas the card lookups accept only 200.
            if (!response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                var error           = JsonConvert.DeserializeObject<ErrorMessageFromApi>(responseContent).Message;
                throw new ApiException(response.StatusCode, error);
            }
        }

        public async Task ReturnOrder(int orderNumber, DateTime closeTime)
        {
            // The ":s" specifier writes the closing time as yyyy-MM-ddTHH:mm:ss, the same pattern
            // PostOrder uses for dates.
            var response = await GetAsync($@"orders?number={orderNumber}&dateClosed={closeTime:s}&cscId={_cscId}");
            if (!response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                var error           = JsonConvert.DeserializeObject<ErrorMessageFromApi>(responseContent).Message;
                throw new ApiException(response.StatusCode, error);
            }
        }

        public async Task<LoyaltyCardInfo> GetCard(string cardInput)
        {
            Guid refCard;
            // Input shaped like a Guid (32 hex digits, with or without hyphens) is looked up by
            // reference; anything else, including an empty string, goes to the number lookup.
            if (Guid.TryParse(cardInput, out refCard))
            {
                return await GetCardByGuid(refCard);
            }

            return await GetCardByNumber(cardInput);
        }

        private static void CheckAndUpdateCard(LoyaltyCardInfo cardInfo)
        {
            // Only an IsOur value of 0 replaces the server's category with the fixed local one;
            // any other value keeps whatever the API sent.
            if (cardInfo.IsOur == 0)
            {
                cardInfo.Category = @"Обычная";
            }
        }

        private readonly string _cscId;
    }

    /// <summary>
    /// Carries the HTTP status of a failed API call together with the message parsed from the
    /// server's error body.
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(HttpStatusCode httpCode, string messageFromApi)
            : base(messageFromApi)
        {
            HttpStatusCode = httpCode;
        }

        public HttpStatusCode HttpStatusCode { get; private set; }

        /// <summary>
        /// Puts the status code and server reply ahead of the standard exception text, so a logged
        /// error shows both without extra code.
        /// </summary>
        public override string ToString()
        {
            return new StringBuilder().Append("Код ошибки:").Append(HttpStatusCode).AppendLine()
                                      .Append("Ответ от сервера:").AppendLine(Message)
                                      .AppendLine(base.ToString()).ToString();
        }
    }

    /// <summary>
    /// Shape of the API's error body; only Message is read.
    /// </summary>
    public class ErrorMessageFromApi
    {
        public string Message { get; set; }
    }
}
