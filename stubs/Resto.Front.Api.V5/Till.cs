// Stand-in for the till program that loads the plug-in: an in-memory till that does the host's
// work behind the plug-in API (orders, edit sessions, discounts, notifications, cash-shift
// closing, a data folder, a log on the console) and takes the cashier's actions as methods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.V5.Data.Assortment;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Data.Organization.Sections;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Editors;
using Resto.Front.Api.V5.Editors.Stubs;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.UI;

namespace Resto.Front.Api.V5
{
    public class Till : IOperationService, INotificationService, IIntegrationService, ILog
    {
        private readonly object _sync = new object();
        private readonly string _dataPath;
        private readonly List<Order> _orders = new List<Order>();
        private readonly Subject<IOrder> _orderChanged = new Subject<IOrder>();
        private readonly List<Action<IReceiptPrinter, IProgressBar>> _cafeSessionClosing = new List<Action<IReceiptPrinter, IProgressBar>>();

        public Till(string dataPath)
        {
            _dataPath = Directory.CreateDirectory(dataPath).FullName;
        }

        public List<Product> Products { get; } = new List<Product>();
        public List<Table> Tables { get; } = new List<Table>();
        public List<User> Users { get; } = new List<User>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<DiscountType> DiscountTypes { get; } = new List<DiscountType>();
        public List<OrderType> OrderTypes { get; } = new List<OrderType>();

        public IObservable<IOrder> OrderChanged => _orderChanged;

        public string GetDataStorageDirectoryPath() => _dataPath;

        /// <summary>
        /// Every product is returned here, since this stub has no active flag. The real till's
        /// GetActiveProducts leaves out products that are not active.
        /// </summary>
        public IReadOnlyCollection<IProduct> GetActiveProducts() => Products;

        public IProductSize GetProductSizeById(Guid productId) => null;

        public IReadOnlyList<IOrderType> GetOrderTypes() => OrderTypes;

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;

        public ITable TryGetTableById(Guid tableId) => Tables.FirstOrDefault(t => t.Id == tableId);

        public ITable GetTableById(Guid tableId) =>
            TryGetTableById(tableId) ?? throw new EntityNotFoundException($"Стол {tableId} не найден");

        public IReadOnlyList<IOrder> GetOrders()
        {
            lock (_sync)
                return _orders.ToArray();
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (_sync)
                return _orders.FirstOrDefault(o => o.Id == orderId);
        }

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"Заказ {orderId} не найден");

        public ICredentials AuthenticateByPin(string pin) =>
            Users.FirstOrDefault(u => u.Pin == pin) ?? throw new FrontApiException("Неверный PIN");

        public IEditSession CreateEditSession() => new EditSession();

        public IEditSessionResult SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            var session = (EditSession)editSession;
            lock (_sync)
            {
                foreach (var change in session.Changes)
                    change(this, (User)credentials);
                foreach (var order in session.Orders)
                    _orderChanged.OnNext(order);
            }
            return session;
        }

        public void AddDiscount(IDiscountType discountType, IOrder order, ICredentials credentials) =>
            Change((Order)order, o => o.Discounts = o.Discounts.Append(new DiscountItem { DiscountType = discountType }).ToArray());

        public void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials) =>
            Change((Order)order, o => o.Discounts = o.Discounts.Where(d => d != discount).ToArray());

        public void AddNotificationMessage(string message, string source) => Console.WriteLine($"[{source}] {message}");

        public void AddWarningMessage(string message, string source) => Console.WriteLine($"[{source}] Внимание: {message}");

        public void AddErrorMessage(string message, string source) => Console.WriteLine($"[{source}] Ошибка: {message}");

        public IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IProgressBar> handler)
        {
            lock (_sync)
                _cafeSessionClosing.Add(handler);
            return Disposable.Create(() => { lock (_sync) _cafeSessionClosing.Remove(handler); });
        }

        /// <summary>
        /// Log lines go to the console's error stream here, whereas the real till writes the
        /// plug-in log to its own log files.
        /// </summary>
        public void Info(string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} INFO  {message}");

        public void Warn(string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} WARN  {message}");

        public void Error(string message, Exception exception) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} ERROR {message}{Environment.NewLine}{exception}");

        #region Cashier's actions

        /// <summary>
        /// Opens an order at the first table, as the first user, with one line for each
        /// "Product[+Modifier...]" and one unit of each.
        /// </summary>
        public IOrder MakeOrder(params string[] lines)
        {
            var order = new Order(Tables.Take(1)) { Guests = new IGuest[] { new Guest() } };
            order.Items = lines.Select(line => line.Split('+').Select(name => FindProduct(name.Trim())).ToArray())
                .Select(products => new OrderEntry(order, products[0], 1)
                {
                    AssignedModifiers = products.Skip(1).Select(m => new OrderEntry(order, m, 1)).ToArray()
                }).ToArray();
            lock (_sync)
            {
                Open(order, Users.First());
                _orderChanged.OnNext(order);
            }
            return order;
        }

        public void AddPayment(int orderNumber, decimal sum, string paymentTypeName)
        {
            var type = PaymentTypes.FirstOrDefault(t => string.Equals(t.Name, paymentTypeName, StringComparison.OrdinalIgnoreCase))
                       ?? throw new EntityNotFoundException($"Тип оплаты «{paymentTypeName}» не найден");
            Change(FindOrder(orderNumber), o => o.Payments = o.Payments.Append(new PaymentItem { Type = type, Sum = sum }).ToArray());
        }

        public void CloseOrder(int orderNumber) =>
            Change(FindOrder(orderNumber), o =>
            {
                if (o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted)
                    throw new FrontApiException($"Заказ {o.Number} уже закрыт или удален");
                o.Status = OrderStatus.Closed;
                o.CloseTime = DateTime.Now;
            });

        public void DeleteOrder(int orderNumber) =>
            Change(FindOrder(orderNumber), o =>
            {
                if (o.Status == OrderStatus.Deleted)
                    throw new FrontApiException($"Заказ {o.Number} уже удален");
                o.Status = OrderStatus.Deleted;
            });

        /// <summary>Closes the cash shift: every plug-in that subscribed is called.</summary>
        public void CloseCafeSession()
        {
            Action<IReceiptPrinter, IProgressBar>[] handlers;
            lock (_sync)
                handlers = _cafeSessionClosing.ToArray();
            // Each handler gets null for the printer and the progress bar here, whereas the real
            // till passes its receipt printer and a progress bar.
            foreach (var handler in handlers)
                handler(null, null);
        }

        public Order FindOrder(int orderNumber)
        {
            lock (_sync)
                return _orders.FirstOrDefault(o => o.Number == orderNumber)
                       ?? throw new EntityNotFoundException($"Заказ №{orderNumber} не найден");
        }

        #endregion

        private Product FindProduct(string name) =>
            Products.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new EntityNotFoundException($"Продукт «{name}» не найден");

        private void Open(Order order, User waiter)
        {
            order.Number = _orders.Count + 1;
            order.OpenTime = DateTime.Now;
            order.Waiter = waiter;
            _orders.Add(order);
        }

        private void Change(Order order, Action<Order> change)
        {
            lock (_sync)
            {
                change(order);
                _orderChanged.OnNext(order);
            }
        }

        /// <summary>An order made in an edit session; the order itself only once it is submitted.</summary>
        private class NewOrder : INewOrderStub
        {
            public Order Order;
        }

        /// <summary>Changes kept until SubmitChanges applies them, and the orders they touch.</summary>
        private class EditSession : IEditSession, IEditSessionResult
        {
            public readonly List<Action<Till, User>> Changes = new List<Action<Till, User>>();
            public readonly List<Order> Orders = new List<Order>();

            public INewOrderStub CreateOrder(IEnumerable<ITable> tables)
            {
                var newOrder = new NewOrder { Order = new Order(tables) };
                Edit(newOrder, (till, user) => till.Open(newOrder.Order, user));
                return newOrder;
            }

            public IOrderGuestStub AddOrderGuest(string name, IOrderStub order)
            {
                var guest = new Guest { Name = name };
                Edit(order, (till, user) => Order(order).Guests = Order(order).Guests.Append(guest).ToArray());
                return guest;
            }

            public void AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestStub guest, IProductSize size, OrderItemCourse course) =>
                Edit(order, (till, user) => Order(order).Items = Order(order).Items.Append(new OrderEntry(Order(order), product, amount)).ToArray());

            public void SetOrderType(IOrderType orderType, IOrderStub order) =>
                Edit(order, (till, user) => Order(order).OrderType = orderType);

            public IOrder Get(INewOrderStub order) => Order(order);

            private static Order Order(IOrderStub order) => order as Order ?? ((NewOrder)order).Order;

            private void Edit(IOrderStub order, Action<Till, User> change)
            {
                Changes.Add(change);
                if (!Orders.Contains(Order(order)))
                    Orders.Add(Order(order));
            }
        }
    }
}
