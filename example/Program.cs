// The host's part for trying the plug-in: fills the stand-in till from till.json, sets
// PluginContext, creates the plug-in class as the till would, and takes the cashier's commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Orders;

namespace ExampleHost
{
    public static class Program
    {
        private const string Help =
            "Команды: order Капучино+Сироп, Круассан | pay <№> <сумма> <тип оплаты> | close <№> | delete <№> | shift | list | quit";

        public static void Main()
        {
            // The data folder is created if it is missing. PopulateObject then adds the products,
            // tables, users, payment, discount and order types from till.json into the till's
            // existing get-only lists.
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var till = new Till(Path.Combine(baseDirectory, "data"));
            JsonConvert.PopulateObject(File.ReadAllText(Path.Combine(baseDirectory, "till.json")), till);
            // These are set before the plug-in is created, because its constructor already writes
            // to PluginContext.Log.
            PluginContext.Operations = till;
            PluginContext.Notifications = till;
            PluginContext.Integration = till;
            PluginContext.Log = till;

            // Single throws if the assembly holds no type implementing IFrontPlugin, or more than
            // one.
            var pluginType = Assembly.LoadFrom(Path.Combine(baseDirectory, "LormeDor.Front.Plugins.CaltezaPosServer.dll"))
                .GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t));
            // Leaving the using block on quit or at the end of input disposes the plug-in, which
            // closes its HTTP server.
            using ((IFrontPlugin)Activator.CreateInstance(pluginType))
            {
                Console.WriteLine(Help);
                string line;
                while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
                {
                    // A failing command only prints its message and the loop goes on. For example,
                    // "close 9" with no ninth order prints the not-found message.
                    try
                    {
                        Run(till, line);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Ошибка: " + e.Message);
                    }
                }
            }
        }

        private static void Run(Till till, string line)
        {
            // At most four parts are kept, so a payment type name may hold spaces: "pay 3 250
            // Банковская карта" gives words[3] = "Банковская карта".
            var words = line.Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                // An empty line gives no words, so FirstOrDefault yields null.
                case null:
                    return;
                case "order":
                    // Substring(5) drops "order". The names keep their leading spaces, which
                    // MakeOrder trims. A bare "order" leaves one empty name, whose product lookup
                    // throws.
                    var order = till.MakeOrder(line.Substring(5).Split(','));
                    Console.WriteLine($"Заказ №{order.Number} {order.Id}");
                    return;
                case "pay":
                    till.AddPayment(int.Parse(words[1]), decimal.Parse(words[2]), words[3]);
                    return;
                case "close":
                    till.CloseOrder(int.Parse(words[1]));
                    return;
                case "delete":
                    till.DeleteOrder(int.Parse(words[1]));
                    return;
                case "shift":
                    till.CloseCafeSession();
                    Console.WriteLine("Кассовая смена закрыта");
                    return;
                case "list":
                    // The casts hold because the till keeps only its own Order and OrderEntry
                    // objects. OrderType is read from Order, as IOrder has no such member.
                    foreach (var o in till.GetOrders().Cast<Order>())
                    {
                        Console.WriteLine($"№{o.Number} {o.Id} {o.Status} {o.OrderType?.Name} сумма {o.ResultSum:0.00}");
                        foreach (var item in o.Items.Cast<IOrderProductItem>())
                            Console.WriteLine($"  {item.Product.Name} x{item.Amount} = {item.ResultSum:0.00}"
                                              + string.Concat(item.AssignedModifiers.Select(m => $" + {m.Product.Name} {m.ResultSum:0.00}")));
                        foreach (var discount in o.Discounts)
                            Console.WriteLine($"  скидка: {discount.DiscountType.Name}");
                        foreach (var payment in o.Payments)
                            Console.WriteLine($"  оплата: {payment.Type.Name} {payment.Sum:0.00}");
                    }
                    return;
                default:
                    Console.WriteLine(Help);
                    return;
            }
        }
    }
}
