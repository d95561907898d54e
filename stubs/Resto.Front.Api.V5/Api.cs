// Stand-in for the till's plug-in API (the host program is not rebuilt here): the services
// that PluginContext hands to a plug-in, with only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.V5.Data.Assortment;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Data.Organization.Sections;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Editors;
using Resto.Front.Api.V5.UI;

namespace Resto.Front.Api.V5
{
    /// <summary>The class of a plug-in that the till creates on start and disposes on stop.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>Set by the till before it creates the plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<IOrder> OrderChanged { get; }
        IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IProgressBar> handler);
    }

    public interface IReceiptPrinter
    {
    }

    public interface IOperationService
    {
        IReadOnlyCollection<IProduct> GetActiveProducts();
        IProductSize GetProductSizeById(Guid productId);
        IReadOnlyList<IOrderType> GetOrderTypes();
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        ITable GetTableById(Guid tableId);
        ITable TryGetTableById(Guid tableId);
        IReadOnlyList<IOrder> GetOrders();
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IEditSession CreateEditSession();
        IEditSessionResult SubmitChanges(ICredentials credentials, IEditSession editSession);
        void AddDiscount(IDiscountType discountType, IOrder order, ICredentials credentials);
        void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials);
        ICredentials AuthenticateByPin(string pin);
        void AddNotificationMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddErrorMessage(string message, string source);
    }

    public static class CollectionExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> source) => !source.Any();
    }
}

namespace Resto.Front.Api.V5.Extensions
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source.ToList())
                action(item);
        }
    }
}

namespace Resto.Front.Api.V5.UI
{
    public interface IProgressBar
    {
    }
}

namespace Resto.Front.Api.V5.Exceptions
{
    public class FrontApiException : Exception
    {
        public FrontApiException(string message) : base(message)
        {
        }
    }

    public class EntityNotFoundException : FrontApiException
    {
        public EntityNotFoundException(string message) : base(message)
        {
        }
    }

    public class EntityAlreadyInUseException : FrontApiException
    {
        public EntityAlreadyInUseException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.V5.Editors
{
    using Resto.Front.Api.V5.Editors.Stubs;

    /// <summary>Collects changes that SubmitChanges applies together.</summary>
    public interface IEditSession
    {
        INewOrderStub CreateOrder(IEnumerable<ITable> tables);
        IOrderGuestStub AddOrderGuest(string name, IOrderStub order);
        void AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestStub guest, IProductSize size, OrderItemCourse course);
        void SetOrderType(IOrderType orderType, IOrderStub order);
    }

    public interface IEditSessionResult
    {
        IOrder Get(INewOrderStub order);
    }
}

namespace Resto.Front.Api.V5.Editors.Stubs
{
    public interface IOrderStub
    {
    }

    public interface INewOrderStub : IOrderStub
    {
    }

    public interface IOrderGuestStub
    {
    }
}
