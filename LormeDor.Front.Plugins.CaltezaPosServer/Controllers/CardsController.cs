/*
 * Exposes GET cards/{id} and passes the id to IApiClient.GetCard, which treats it as a Guid
 * reference or a card number. The result becomes 400 for an empty id, 404 when the API reports no
 * card, 200 with the card data otherwise, and 503 when the HTTP call itself fails.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

using Resto.Front.Api.V5;

using LormeDor.Front.Plugins.CaltezaPosServer.CaltezaApiClient;
using LormeDor.Front.Plugins.CaltezaPosServer.Utils;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Controllers
{
    public class CardsController : ApiController
    {
        private readonly IApiClient _apiClient;

        public CardsController(IApiClient apiClient)
        {
            if (apiClient == null)
                throw new ArgumentNullException("apiClient");

            _apiClient = apiClient;
        }

        [HttpGet]
        [Route(@"cards/{id}")]
        public async Task<IHttpActionResult> Get([FromUri] string id)
        {
            // Rejected before the outgoing call, since an empty id would go to the number lookup
            // as an empty query value.
            if (id.IsNullOrEmpty())
                return BadRequest("Id is null or empty.");

            try
            {
                var card = await _apiClient.GetCard(id);
                if (card == null)
                {
                    return NotFound();
                }

                return Ok(card);
            }
            catch (HttpRequestException)
            {
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }
        }
    }
}
