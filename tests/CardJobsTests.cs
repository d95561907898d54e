/*
 * Exercises the plug-in's card endpoints over HTTP: card lookup by number or by ref, binding a
 * card to a till order and reading it back, and bonus payments checked against the card's rules.
 * Each test builds its orders through the shared till, sends requests with the PluginTests helpers
 * and compares the status code and the Message field of the answer. The one test that stops the
 * loyalty service starts it again in a finally block, because the fixture and its services are
 * shared by every test class of the collection.
 */
using System;
using System.Net;
using System.Net.Http;
using Xunit;

namespace CaltezaPosServer.Tests
{
    public class CardJobsTests : PluginTests
    {
        public CardJobsTests(PluginFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void Ping_answers_ok()
        {
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "service/ping").StatusCode);
        }

        [Fact]
        public void Card_is_found_by_number_and_by_ref_guid()
        {
            var byNumber = Json(Send(HttpMethod.Get, "cards/1001"));
            // The ref is taken from the first answer, so the second lookup only passes if the
            // ref_card value leads back to the same card.
            var byRef = Json(Send(HttpMethod.Get, "cards/" + byNumber["ref_card"]));

            Assert.Equal("Золотая", (string)byNumber["Category"]);
            Assert.Equal(800m, (decimal)byNumber["Value"]);
            Assert.Equal("1001", (string)byRef["Number"]);
        }

        [Fact]
        public void Foreign_card_gets_the_common_category()
        {
            Assert.Equal("Обычная", (string)Json(Send(HttpMethod.Get, "cards/2001"))["Category"]);
        }

        [Fact]
        public void Unknown_card_is_not_found()
        {
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "cards/9999").StatusCode);
        }

        [Fact]
        public void Card_lookup_answers_503_while_the_loyalty_service_is_down()
        {
            Fixture.LoyaltyService.Dispose();
            try
            {
                Assert.Equal(HttpStatusCode.ServiceUnavailable, Send(HttpMethod.Get, "cards/1001").StatusCode);
            }
            finally
            {
                Fixture.StartLoyaltyService();
            }
        }

        [Fact]
        public void Bound_card_is_read_back()
        {
            var order = Till.MakeOrder("Капучино");

            Assert.Equal("1001", (string)Json(BindCard(order, "1001"))["Number"]);
            Assert.Equal("1001", (string)Json(BoundCard(order))["Number"]);
        }

        [Fact]
        public void Unknown_card_is_not_bound()
        {
            var order = Till.MakeOrder("Капучино");

            AssertAnswer(HttpStatusCode.BadRequest, "Карта не существует в csc", BindCard(order, "9999"));
            // The refused bind must leave no binding behind, so reading the order's card answers
            // NotFound.
            Assert.Equal(HttpStatusCode.NotFound, BoundCard(order).StatusCode);
        }

        [Fact]
        public void Bonus_payment_is_accepted_for_an_open_order_with_a_bound_card()
        {
            var order = Till.MakeOrder("Капучино");
            // The card is bound before paying, because the payment request itself carries only the
            // order id, the payment type and the sum.
            BindCard(order, "1001");

            AssertAnswer(HttpStatusCode.OK, "Успешно добавлена оплата CSC.", Pay(order, 800));
        }

        [Theory]
        [InlineData("1002", 10, "Карта не активирована")]
        [InlineData("1003", 10, "Карта заблокирована")]
        [InlineData("3001", 10, "Оплата бонусами другой валюты запрещена")]
        [InlineData("1001", 801, "Недостаточно бонусов для оплаты.")]
        public void Bonus_payment_breaking_a_card_rule_is_refused(string card, decimal sum, string message)
        {
            var order = Till.MakeOrder("Капучино");
            BindCard(order, card);

            // The last row pays 801, one more than the 800 that card 1001 carries as its value;
            // paying exactly 800 is accepted by the test above.
            AssertAnswer(HttpStatusCode.BadRequest, message, Pay(order, sum));
        }

        [Fact]
        public void Bonus_payment_is_refused_for_a_closed_order_and_for_an_order_selling_bonuses()
        {
            var closed = Till.MakeOrder("Капучино");
            var sellingBonuses = Till.MakeOrder("Бонусы CSC");
            BindCard(closed, "1001");
            BindCard(sellingBonuses, "1001");
            // Both orders get a card first, so what refuses the payment is the closed state of one
            // and the bonus product on the other.
            Till.CloseOrder(closed.Number);

            AssertAnswer(HttpStatusCode.BadRequest, "Заказ закрыт. Невозможно добавить оплату", Pay(closed, 10));
            AssertAnswer(HttpStatusCode.BadRequest, "Покупка бонусов за бонусы запрещена", Pay(sellingBonuses, 10));
        }

        [Fact]
        public void Invalid_body_is_refused_with_its_model_errors()
        {
            // An empty Card fails model validation, and the error list is keyed by the action
            // parameter name followed by the property.
            var response = Send(HttpMethod.Post, "orders/bonusorder", new { Card = "", BonusAmount = 100, TableId = PluginFixture.TableId });

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("The Card field is required.", (string)Json(response)["ModelState"]["bonusBuyOrder.Card"][0]);
        }

        [Fact]
        public void Unhandled_error_is_logged_with_its_uri_and_method()
        {
            var missing = Guid.NewGuid();
            // The id belongs to no till order; it is bound to a card first and then paid for, and
            // the test expects the pay call to fail with a server error that is logged with the
            // request's address and method.
            Send(HttpMethod.Get, $"orders/{missing}/bindcard/1001");

            var response = Send(HttpMethod.Post, "orders/pay", new { OrderId = missing, PaymentTypeId = PluginFixture.BonusPaymentTypeId, Sum = 1 });

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains(Fixture.Log.Lines, l => l.StartsWith("Exception at uri: http://localhost:9042/orders/pay, method: POST"));
        }
    }
}
