/*
 * Checks the endpoints that create till orders for buying bonuses or activating a card, either as
 * a new order at the fixture's table or by adding lines to an existing new order. Each test sends
 * a JSON body, asserts the answer's status and message, then inspects the order the till holds,
 * reading its lines as product name and amount. Activation tests close the order and wait for the
 * loyalty service to receive it, to check what the plug-in reports.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Resto.Front.Api.V5.Data.Orders;
using Xunit;

namespace CaltezaPosServer.Tests
{
    public class OrderCreationTests : PluginTests
    {
        public OrderCreationTests(PluginFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Both bodies name the fixture's fixed table; the card is the only value that varies
        /// between cases.
        /// </summary>
        private static object BonusOrder(string card) => new { Card = card, BonusAmount = 2500, TableId = PluginFixture.TableId };

        private static object ActivationOrder(string card) => new { Card = card, TableId = PluginFixture.TableId };

        /// <summary>
        /// Takes the last order the till lists as the one the request just created.
        /// </summary>
        private Order NewestOrder() => (Order)Till.GetOrders().Last();

        /// <summary>
        /// Every item is cast to a product item, so an item of another kind would make Cast throw.
        /// </summary>
        private static string[] Lines(IOrder order) =>
            order.Items.Cast<IOrderProductItem>().Select(i => $"{i.Product.Name} x{i.Amount}").ToArray();

        [Fact]
        public void Bonus_order_holds_lines_of_at_most_999_with_the_common_order_type_and_the_card_bound()
        {
            AssertAnswer(HttpStatusCode.OK, "Успешно создан заказ для начисления бонусов.", Send(HttpMethod.Post, "orders/bonusorder", BonusOrder("1001")));

            var order = NewestOrder();
            // 2500 bonuses become lines of 999, 999 and 502, which sum back to the requested
            // amount with no line above 999.
            Assert.Equal(new[] { "Бонусы CSC x999", "Бонусы CSC x999", "Бонусы CSC x502" }, Lines(order));
            Assert.Equal("Обычный заказ", order.OrderType.Name);
            Assert.Equal(PluginFixture.TableId, order.Tables.Single().Id);
            Assert.Equal("Кассир", order.Waiter.Name);
            Assert.Equal("1001", (string)Json(BoundCard(order))["Number"]);
        }

        [Theory]
        [InlineData("9999", "Карта не существует в csc")]
        [InlineData("1002", "Карта не активирована")]
        [InlineData("1003", "Карта заблокирована")]
        [InlineData("3001", "Покупка бонусов для карт другой валюты запрещена")]
        public void Bonus_order_is_refused_for_a_card_that_may_not_buy_bonuses(string card, string message)
        {
            // The order count is taken before the request so that a refused card can be shown to
            // leave no order behind in the till.
            var orders = Till.GetOrders().Count;

            AssertAnswer(HttpStatusCode.BadRequest, message, Send(HttpMethod.Post, "orders/bonusorder", BonusOrder(card)));
            Assert.Equal(orders, Till.GetOrders().Count);
        }

        [Fact]
        public void Activation_order_sells_the_card_product_priced_as_the_card_value_and_reports_the_activation()
        {
            AssertAnswer(HttpStatusCode.OK, "Успешно создан заказ для активации карты.", Send(HttpMethod.Post, "orders/activationorder", ActivationOrder("1002")));

            var order = NewestOrder();
            Assert.Equal(new[] { "Карта CSC 500 x1" }, Lines(order));
            // Closing the order is what the test expects to trigger the report; WaitForPostedOrder
            // then polls the loyalty service for it by order number.
            Till.CloseOrder(order.Number);
            var posted = WaitForPostedOrder(order);
            Assert.Equal("c5a0e2f4-1002-4c3b-9d2e-000000001002", (string)posted["card_activation"]);
            // is_cert is expected to be set on the card line, the only line of this order.
            Assert.Equal(1, (int)posted["orderdetails"][0]["is_cert"]);
        }

        [Theory]
        [InlineData("9999", "Карта не существует в csc")]
        [InlineData("1001", "Карта уже активирована")]
        [InlineData("1004", "Карта заблокирована")]
        [InlineData("3002", "Активация карт другой валюты запрещена")]
        [InlineData("2001", "Активация карт чужих кофеен запрещена")]
        public void Activation_order_is_refused_for_a_card_that_may_not_be_activated(string card, string message)
        {
            AssertAnswer(HttpStatusCode.BadRequest, message, Send(HttpMethod.Post, "orders/activationorder", ActivationOrder(card)));
        }

        [Fact]
        public void Bonuses_are_added_to_a_new_order_and_the_card_bound()
        {
            var order = Till.MakeOrder("Капучино");

            var response = Send(HttpMethod.Put, $"orders/{order.Id}/addbonus", new { Card = "1001", BonusAmount = 1500 });

            AssertAnswer(HttpStatusCode.OK, "Успешно отредактирован заказ для начисления бонусов.", response);
            // The existing line stays first; the 1500 bonuses are added as 999 and 501, keeping
            // the 999 cap per line.
            Assert.Equal(new[] { "Капучино x1", "Бонусы CSC x999", "Бонусы CSC x501" }, Lines(order));
            Assert.Equal("1001", (string)Json(BoundCard(order))["Number"]);
        }

        [Fact]
        public void Bonuses_are_not_added_to_an_unknown_order_or_to_one_that_is_not_new()
        {
            var closed = Till.MakeOrder("Капучино");
            Till.CloseOrder(closed.Number);
            var bonusBuy = new { Card = "1001", BonusAmount = 100 };

            AssertAnswer(HttpStatusCode.BadRequest, "Заказ не существует в iikoFront", Send(HttpMethod.Put, $"orders/{Guid.NewGuid()}/addbonus", bonusBuy));
            // Two refusals: an id no till order has, and an order already closed, which counts as
            // not new.
            AssertAnswer(HttpStatusCode.BadRequest, "Заказ в статусе пречек или закрыт. Невозможно произвести изменения", Send(HttpMethod.Put, $"orders/{closed.Id}/addbonus", bonusBuy));
        }

        [Fact]
        public void Activation_is_added_to_a_new_order_and_reported_with_it()
        {
            var order = Till.MakeOrder("Капучино");

            var response = Send(HttpMethod.Put, $"orders/{order.Id}/addactivation", new { Card = "1002" });

            AssertAnswer(HttpStatusCode.OK, "Успешно отредактирован заказ для активации карты.", response);
            Assert.Equal(new[] { "Капучино x1", "Карта CSC 500 x1" }, Lines(order));
            Till.CloseOrder(order.Number);
            // An activation added to an order with other lines is reported when that order closes,
            // with the same card_activation value as a dedicated activation order.
            Assert.Equal("c5a0e2f4-1002-4c3b-9d2e-000000001002", (string)WaitForPostedOrder(order)["card_activation"]);
        }
    }
}
