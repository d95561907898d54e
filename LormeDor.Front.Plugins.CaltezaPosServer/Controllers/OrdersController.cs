/*
 * Web API endpoints for loyalty operations on front orders: creating orders that accrue bonuses or
 * activate cards, adding those items to existing orders, binding a card, reading the bound card
 * and paying. Each action hands the work to IOrderService and turns the exceptions into HTTP
 * results. HttpRequestException becomes 503, InvalidOperationException becomes 400 with the
 * exception text, and FrontApiException becomes 500. The two edit actions also turn
 * EntityAlreadyInUseException into 400 with a fixed message. Success returns 200, either with a
 * Response message or with card data. Most failure branches log through PluginContext.Log before
 * answering.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Exceptions;

using LormeDor.Front.Plugins.Calteza.Common.Models;

using LormeDor.Front.Plugins.CaltezaPosServer.Services;

namespace LormeDor.Front.Plugins.CaltezaPosServer.Controllers
{
    public class OrdersController : ApiController
    {
        private readonly IOrderService _orderService;

        public OrdersController(IOrderService orderService)
        {
            if (orderService == null)
                throw new ArgumentNullException("orderService");

            _orderService = orderService;
        }

        [HttpPost]
        [Route(@"orders/bonusorder")]
        public async Task<IHttpActionResult> CreateOrderForBonuses([FromBody] BonusBuyOrder bonusBuyOrder)
        {
            try
            {
                // The Guid of the created order returned by the service is discarded; the client
                // gets only the confirmation text.
                await _orderService.CreateOrderForBonuses(bonusBuyOrder);
                return Ok(new Response("Успешно создан заказ для начисления бонусов."));
            }
            catch (HttpRequestException e)
            {
                PluginContext.Log.Error("Ошибка при содании заказа", e);
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }
            catch (InvalidOperationException e)
            {
                PluginContext.Log.Error("Ошибка при содании заказа", e);
                return BadRequest(e.Message);
            }
            catch (FrontApiException e)
            {
                PluginContext.Log.Error("Ошибка при создании заказа", e);
                return InternalServerError(e);
            }
        }

        [HttpPost]
        [Route(@"orders/activationorder")]
        public async Task<IHttpActionResult> CreateOrderForCardActivation([FromBody] CardActivationOrder cardActivationOrder)
        {
            try
            {
                await _orderService.CreateOrderForCardActivation(cardActivationOrder);
                return Ok(new Response("Успешно создан заказ для активации карты."));
            }
            catch (HttpRequestException e)
            {
                PluginContext.Log.Error("Ошибка при содании заказа", e);
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }
            catch (InvalidOperationException e)
            {
                PluginContext.Log.Error("Ошибка при содании заказа", e);
                return BadRequest(e.Message);
            }
            catch (FrontApiException e)
            {
                PluginContext.Log.Error("Ошибка при создании заказа", e);
                return InternalServerError(e);
            }
        }

        [HttpPut]
        [Route(@"orders/{id}/addbonus")]
        public async Task<IHttpActionResult> AddBonusBuyToOrder([FromUri] Guid id, [FromBody] BonusBuy bonusBuy)
        {
            try
            {
                await _orderService.AddBonusBuyToOrder(id, bonusBuy);
                return Ok(new Response("Успешно отредактирован заказ для начисления бонусов."));
            }
            catch (HttpRequestException e)
            {
                PluginContext.Log.Error("Ошибка при содании заказа", e);
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }
            catch (InvalidOperationException e)
            {
                PluginContext.Log.Error("Ошибка при содании заказа", e);
                return BadRequest(e.Message);
            }
            catch (EntityAlreadyInUseException)
            {
                return BadRequest("Заказ редактируется на одном из терминалов, невозможно применить изменения");
            }
            catch (FrontApiException e)
            {
                PluginContext.Log.Error("Ошибка при создании заказа", e);
                return InternalServerError(e);
            }
        }  
        
        [HttpPut]
        [Route(@"orders/{id}/addactivation")]
        public async Task<IHttpActionResult> AddCardActivationToOrder([FromUri] Guid id, [FromBody] CardActivation cardActivation)
        {
            try
            {
                await _orderService.AddCardActivationToOrder(id, cardActivation);
                return Ok(new Response("Успешно отредактирован заказ для активации карты."));
            }
            catch (HttpRequestException e)
            {
                PluginContext.Log.Error("Ошибка при содании заказа", e);
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }
            catch (InvalidOperationException e)
            {
                PluginContext.Log.Error("Ошибка при содании заказа", e);
                return BadRequest(e.Message);
            }
            catch (EntityAlreadyInUseException)
            {
                return BadRequest("Заказ редактируется на одном из терминалов, невозможно применить изменения");
            }
            catch (FrontApiException e)
            {
                PluginContext.Log.Error("Ошибка при создании заказа", e);
                return InternalServerError(e);
            }
        }  
        
        [HttpGet]
        [Route(@"orders/{id}/bindcard/{card}")]
        public async Task<IHttpActionResult> BindCard([FromUri] Guid id, [FromUri] string card)
        {
            try
            {
                // The service both binds the card and returns its details, so the client gets the
                // card data in the same reply.
                var cardInfo = await _orderService.BindCardToOrder(id, card);
                return Ok(cardInfo);
            }
            catch (InvalidOperationException e)
            {
                PluginContext.Log.Error("Ошибка при привязке карты к заказу", e);
                return BadRequest(e.Message);
            }
            catch (HttpRequestException)
            {
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }
        }


        [HttpGet]
        [Route(@"orders/{id}/bindedcard")]
        public IHttpActionResult GetBindedCardToOrder([FromUri] Guid id)
        {
            // A synchronous read of state the service already holds; null means no card is bound
            // and becomes 404.
            var card = _orderService.GetBindedCardToOrder(id);
            if (card != null)
            {
                return Ok(card);
            }

            return NotFound();
        }

        [HttpPost]
        [Route(@"orders/pay")]
        public async Task<IHttpActionResult> PayOrder([FromBody] LoyaltyPayment payment)
        {
            try
            {
                // The order id is taken from the payment body itself, and the whole payment is
                // passed as well.
                await _orderService.PayOrder(payment.OrderId, payment);

                return Ok(new Response("Успешно добавлена оплата CSC."));
            }
            catch (InvalidOperationException e)
            {
                PluginContext.Log.Error("Ошибка при оплате заказа", e);
                return BadRequest(e.Message);
            }
            catch (HttpRequestException e)
            {
                PluginContext.Log.Error("Ошибка при оплате заказа", e);
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }
        }
    }
}
