/*
 * Tests the plug-in's background work on till events: reporting closed orders to the loyalty
 * service, sending returns for deleted orders, keeping failed sends in pool files, applying card
 * discounts and clearing caches when the shift closes. Most tests change the till, then poll with
 * WaitFor until the loyalty service or a data file shows the effect. Pool and cache files are
 * opened with read-write sharing, and a missing or unparsable pool counts as empty. Tests that
 * stop the service, change settings or plant pool files undo that in finally blocks, so later
 * tests of the shared fixture see a working setup.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using LormeDor.Front.Plugins.CaltezaPosServer.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.V5.Data.Orders;
using Xunit;

namespace CaltezaPosServer.Tests
{
    public class TillJobsTests : PluginTests
    {
        private const string OrdersPool = "ordersToSendPool.json";
        /// <summary>
        /// The returns pool holds serialized tuples, so an order number is read from Item1, as the
        /// test that writes this file by hand shows.
        /// </summary>
        private const string ReturnsPool = "ordersToReturnPool.json";

        public TillJobsTests(PluginFixture fixture) : base(fixture)
        {
        }

        private IOrder ClosedOrder()
        {
            var order = Till.MakeOrder("Круассан");
            Till.CloseOrder(order.Number);
            return order;
        }

        private bool Returned(IOrder order)
        {
            lock (Fixture.LoyaltyService.Orders)
                return Fixture.LoyaltyService.Returns.Contains(order.Number.ToString());
        }

        /// <summary>
        /// A file of the data folder, read so as not to stand in the way of the plug-in writing it;
        /// empty while it is missing.
        /// </summary>
        private string DataFileText(string name)
        {
            try
            {
                // FileShare.ReadWrite lets this open succeed while another handle has the file
                // open for writing; a missing file or folder throws an IOException and reads as
                // empty.
                using (var file = new FileStream(Fixture.DataFile(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return new StreamReader(file).ReadToEnd();
            }
            catch (IOException)
            {
                return "";
            }
        }

        private string[] Pooled(string pool, string numberField)
        {
            try
            {
                // Empty text, as for a missing file, makes JArray.Parse throw a
                // JsonReaderException, so a missing pool gives no numbers.
                return JArray.Parse(DataFileText(pool)).Select(o => (string)o[numberField]).ToArray();
            }
            catch (JsonReaderException)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// A plain text search for the order's Guid, so it does not depend on the layout of the
        /// cache file.
        /// </summary>
        private bool FileHolds(string cache, IOrder order) => DataFileText(cache).Contains(order.Id.ToString());

        [Fact]
        public void Closed_order_is_reported_with_its_lines_payments_and_card()
        {
            var order = Till.MakeOrder("Капучино+Сироп", "Круассан");
            var twoCroissants = Till.CreateEditSession();
            // A separate edit session adds two more croissants as one line of quantity 2, which
            // the report shows as the last line.
            twoCroissants.AddOrderProductItem(2, Till.Products.Single(p => p.Name == "Круассан"), order, order.Guests[0], null, OrderItemCourse.Main);
            Till.SubmitChanges(Till.Users[0], twoCroissants);
            BindCard(order, "1001");
            // The discount from binding card 1001 arrives asynchronously; waiting for it before
            // paying makes the payments go against the discounted sum.
            WaitFor(() => order.Discounts.Any());
            Pay(order, 100);
            Till.AddPayment(order.Number, 100, "Бонусы");
            Till.AddPayment(order.Number, 200, "Банковская карта");
            Till.AddPayment(order.Number, 400, "Наличные");

            Till.CloseOrder(order.Number);

            var posted = WaitForPostedOrder(order);
            var lines = posted["orderdetails"];
            Assert.Equal(new[] { "Сироп", "Капучино", "Круассан", "Круассан" }, lines.Select(l => (string)l["name"]));
            // The second line goes from 180 to 162 after the discount, 10% off; the fourth goes
            // from 150 to 135 the same way, with quantity 2.
            Assert.Equal(new[] { 180m, 162m, 1m, 0m }, new[] { "price", "price_release", "discount", "is_bonus_buy" }.Select(f => (decimal)lines[1][f]));
            Assert.Equal(new[] { 150m, 135m, 1m, 2m }, new[] { "price", "price_release", "discount", "qty" }.Select(f => (decimal)lines[3][f]));
            Assert.Equal("Добавки", (string)lines[0]["category"]);
            // Payments total 200 + 100 + 400 = 700 against a total of 594, so 106 is reported as
            // change.
            Assert.Equal(new[] { 594m, 200m, 100m, 400m, 106m, 0m, 1m },
                new[] { "total", "bank_pay", "bonus_pay", "cash_pay", "cash_change", "bonus_buy", "guests" }.Select(f => (decimal)posted[f]));
            Assert.Equal("1001", (string)posted["card_number"]);
            Assert.Equal("c5a0e2f4-1001-4c3b-9d2e-000000001001", (string)posted["card_ref"]);
        }

        [Fact]
        public void Order_paid_by_write_off_or_by_an_excluded_payment_type_is_not_reported()
        {
            var writeOff = Till.MakeOrder("Круассан");
            Till.AddPayment(writeOff.Number, 150, "Питание персонала (списание)");
            Till.CloseOrder(writeOff.Number);
            var excluded = Till.MakeOrder("Круассан");
            Till.AddPayment(excluded.Number, 150, "Банковская карта");
            var bankCard = excluded.Payments.Single().Type.Id;
            // The bank card type is excluded only while this order closes and is removed in
            // finally, so the settings shared by all tests return to their default.
            Settings.Default.ExcludePaymentTypes.Add(bankCard);
            try
            {
                Till.CloseOrder(excluded.Number);
            }
            finally
            {
                Settings.Default.ExcludePaymentTypes.Remove(bankCard);
            }

            // A later order reaching the service marks the point after which the two earlier
            // orders are checked as never posted.
            WaitForPostedOrder(ClosedOrder());
            Assert.Null(PostedOrder(writeOff));
            Assert.Null(PostedOrder(excluded));
        }

        [Fact]
        public void Order_closed_before_a_restart_and_deleted_after_it_sends_its_return_and_deleted_open_order_sends_nothing()
        {
            var open = Till.MakeOrder("Круассан");
            Till.DeleteOrder(open.Number);
            var closed = ClosedOrder();
            WaitForPostedOrder(closed);
            // The restart comes between the post and the delete, so the return depends on what the
            // new plug-in instance knows of the closed order.
            Fixture.RestartPlugin();

            Till.DeleteOrder(closed.Number);

            WaitFor(() => Returned(closed));
            Assert.False(Returned(open));
        }

        [Fact]
        public void Failed_sends_are_kept_on_disk_and_sent_after_the_next_success_also_after_a_restart()
        {
            Fixture.LoyaltyService.Dispose();
            IOrder unsent, unreturned;
            try
            {
                unsent = ClosedOrder();
                // With the service down, each closed order is expected to land in the orders pool
                // file, waited for by its number.
                WaitFor(() => Pooled(OrdersPool, "Number").Contains(unsent.Number.ToString()));
                unreturned = ClosedOrder();
                WaitFor(() => Pooled(OrdersPool, "Number").Contains(unreturned.Number.ToString()));
                Till.DeleteOrder(unreturned.Number);
                WaitFor(() => Pooled(ReturnsPool, "Item1").Contains(unreturned.Number.ToString()));
                // The plug-in restarts while the service is still down, so the pending sends can
                // only carry over through the pool files.
                Fixture.RestartPlugin();
            }
            finally
            {
                Fixture.StartLoyaltyService();
            }

            // One successful send after the service comes back is what the test expects to flush
            // both pools.
            WaitForPostedOrder(ClosedOrder());

            WaitFor(() => PostedOrder(unsent) != null && PostedOrder(unreturned) != null && Returned(unreturned));
            WaitFor(() => Pooled(OrdersPool, "Number").Length == 0 && Pooled(ReturnsPool, "Item1").Length == 0);
        }

        [Fact]
        public void Returns_wait_in_the_pool_while_an_order_in_it_is_refused()
        {
            var sent = ClosedOrder();
            var posted = WaitForPostedOrder(sent);
            // An order the service already received is written back into the orders pool, with a
            // return for it in the returns pool, as if both had failed earlier.
            File.WriteAllText(Fixture.DataFile(OrdersPool), new JArray(posted).ToString());
            File.WriteAllText(Fixture.DataFile(ReturnsPool), JsonConvert.SerializeObject(new[] { Tuple.Create(sent.Number, sent.CloseTime.Value) }));
            Fixture.RestartPlugin();
            try
            {
                WaitForPostedOrder(ClosedOrder());

                // The log line counts one failed pool entry; the return must then stay pooled and
                // unsent.
                WaitFor(() => Fixture.Log.Lines.Any(l => l.StartsWith("Часть заказов из пула не отправилась, неуспешно:1")));
                Assert.False(Returned(sent));
                Assert.Equal(new[] { sent.Number.ToString() }, Pooled(ReturnsPool, "Item1"));
            }
            finally
            {
                // The pool files are removed and the plug-in restarted, so later tests start with
                // empty pools.
                File.Delete(Fixture.DataFile(OrdersPool));
                File.Delete(Fixture.DataFile(ReturnsPool));
                Fixture.RestartPlugin();
            }
        }

        [Fact]
        public void Bound_open_order_gets_the_discount_of_the_card_category_with_a_notification()
        {
            var order = Till.MakeOrder("Круассан");

            BindCard(order, "2001");

            WaitFor(() => order.Discounts.Any());
            Assert.Equal("CSC Обычная 5%", order.Discounts.Single().DiscountType.Name);
            // The category discount of card 2001 is 5%, so the croissant at 150 comes to 150 ×
            // 0.95 = 142.5.
            Assert.Equal(142.5m, order.ResultSum);
            Assert.Contains($"К заказу {order.Number} применена скидка CSC Обычная 5%", Fixture.Log.Lines);
        }

        [Fact]
        public void Order_selling_bonuses_loses_its_discounts()
        {
            var order = Till.MakeOrder("Бонусы CSC");
            // A discount is added first, so that binding the card has something to take away from
            // the bonus-selling order.
            Till.AddDiscount(Till.DiscountTypes[0], order, null);

            BindCard(order, "1001");

            WaitFor(() => order.Discounts.Count == 0);
        }

        [Fact]
        public void Shift_closing_drops_closed_and_deleted_orders_from_the_caches_and_their_files()
        {
            var open = Till.MakeOrder("Круассан");
            var closed = Till.MakeOrder("Круассан");
            var deleted = Till.MakeOrder("Круассан");
            foreach (var order in new[] { open, closed, deleted })
                BindCard(order, "1001");
            Pay(closed, 10);
            Send(HttpMethod.Put, $"orders/{deleted.Id}/addactivation", new { Card = "1002" });
            Till.CloseOrder(closed.Number);
            Till.DeleteOrder(deleted.Number);
            // Waits until each cache file holds its entry, so the shift close is tested against
            // what was written to disk.
            WaitFor(() => FileHolds("cardBindings.json", deleted) && FileHolds("payments.json", closed) && FileHolds("activations.json", deleted));

            Till.CloseCafeSession();

            // Only the open order keeps its binding after the shift closes; closed and deleted
            // ones are gone from the cache and from the files.
            Assert.Equal(HttpStatusCode.OK, BoundCard(open).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, BoundCard(closed).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, BoundCard(deleted).StatusCode);
            Assert.True(FileHolds("cardBindings.json", open));
            Assert.False(FileHolds("cardBindings.json", closed) || FileHolds("payments.json", closed) || FileHolds("activations.json", deleted));
        }

        [Fact]
        public void Card_binding_payment_and_activation_are_read_back_after_a_restart()
        {
            var order = Till.MakeOrder("Капучино");
            BindCard(order, "1001");
            Pay(order, 50);
            Send(HttpMethod.Put, $"orders/{order.Id}/addactivation", new { Card = "1002" });
            // The restart waits for all three files to be written, since the test checks what the
            // new instance reads back from disk.
            WaitFor(() => new[] { "cardBindings.json", "payments.json", "activations.json" }.All(f => FileHolds(f, order)));

            Fixture.RestartPlugin();

            Assert.Equal("1001", (string)Json(BoundCard(order))["Number"]);
            Till.AddPayment(order.Number, 50, "Бонусы");
            Till.CloseOrder(order.Number);
            var posted = WaitForPostedOrder(order);
            Assert.Equal(50m, (decimal)posted["bonus_pay"]);
            Assert.Equal("c5a0e2f4-1002-4c3b-9d2e-000000001002", (string)posted["card_activation"]);
        }
    }
}
