// Stand-in for the till's plug-in API: the entities a plug-in reads, and the in-memory
// classes of the stand-in till behind them.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.V5.Data.Assortment;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Data.Organization.Sections;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Editors.Stubs;

namespace Resto.Front.Api.V5.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        decimal Price { get; }
        IProductCategory Category { get; }
    }

    public interface IProductCategory
    {
        string Name { get; }
    }

    /// <summary>The till's products have no sizes: GetProductSizeById gives null.</summary>
    public interface IProductSize
    {
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public decimal Price { get; set; }
        public ProductCategory Category { get; set; }
        IProductCategory IProduct.Category => Category;
    }

    public class ProductCategory : IProductCategory
    {
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.V5.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }

    /// <summary>A till user; authenticated by PIN, the user is the credentials.</summary>
    public class User : IUser, ICredentials
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Pin { get; set; }
    }
}

namespace Resto.Front.Api.V5.Data.Organization
{
    public enum OrderServiceType
    {
        Common,
        DeliveryByCourier,
        DeliveryPickUp
    }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        OrderServiceType OrderServiceType { get; }
    }

    public class OrderType : IOrderType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public OrderServiceType OrderServiceType { get; set; }
    }
}

namespace Resto.Front.Api.V5.Data.Organization.Sections
{
    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
    }

    public class Table : ITable
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
    }
}

namespace Resto.Front.Api.V5.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemCourse
    {
        Main
    }

    public interface IOrder : IOrderStub
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IUser Waiter { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IGuest> Guests { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IGuest : IOrderGuestStub
    {
        Guid Id { get; }
        string Name { get; }
    }

    /// <summary>A product or a modifier in an order.</summary>
    public interface IOrderEntry
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        bool Deleted { get; }
    }

    public interface IOrderItem : IOrderEntry
    {
    }

    public interface IOrderProductItem : IOrderItem
    {
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem : IOrderEntry
    {
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsCash { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    /// <summary>
    /// An order of the stand-in till. Its lists are replaced whole on each change, so a reader
    /// on another thread always sees a complete list.
    /// </summary>
    public class Order : IOrder
    {
        public Order(IEnumerable<ITable> tables)
        {
            Tables = tables?.ToArray() ?? new ITable[0];
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; internal set; }
        public OrderStatus Status { get; internal set; }
        public DateTime OpenTime { get; internal set; }
        public DateTime? CloseTime { get; internal set; }
        public IUser Waiter { get; internal set; }
        public IReadOnlyList<ITable> Tables { get; }
        public IOrderType OrderType { get; internal set; }
        public IReadOnlyList<IGuest> Guests { get; internal set; } = new IGuest[0];
        public IReadOnlyList<IOrderItem> Items { get; internal set; } = new IOrderItem[0];
        public IReadOnlyList<IDiscountItem> Discounts { get; internal set; } = new IDiscountItem[0];
        public IReadOnlyList<IPaymentItem> Payments { get; internal set; } = new IPaymentItem[0];

        public decimal DiscountPercent => Discounts.Sum(d => (d.DiscountType as DiscountType)?.Percent ?? 0);

        public decimal ResultSum => Items.Cast<OrderEntry>().Where(i => !i.Deleted).Sum(i => i.ResultSum + i.AssignedModifiers.Sum(m => m.ResultSum));
    }

    public class Guest : IGuest
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    /// <summary>A product line or one of its modifiers; the order's discounts lower its ResultSum.</summary>
    public class OrderEntry : IOrderProductItem, IOrderModifierItem
    {
        private readonly Order _order;

        public OrderEntry(Order order, IProduct product, decimal amount)
        {
            _order = order;
            Product = product;
            Amount = amount;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal Price => Product.Price;
        public decimal Cost => Price * Amount;
        public decimal ResultSum => Cost * (100 - _order.DiscountPercent) / 100;
        public bool Deleted { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new IOrderModifierItem[0];
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool IsCash { get; set; }
        public override string ToString() => Name;
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public decimal Percent { get; set; }
    }

    public class DiscountItem : IDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
    }
}
