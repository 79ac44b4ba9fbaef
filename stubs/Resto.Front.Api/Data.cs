// Stand-in for the point-of-sale host's Front API V8 (not the vendor's code): the data types that
// the plug-in reads, as plain classes that the host state is filled with (from JSON or in code).
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Common
{
    public sealed class CashRegisterInfo
    {
        /// <summary>Null while the cafe session of this cash register is closed.</summary>
        public CafeSession CafeSession { get; set; }
    }

    public sealed class CafeSession
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public sealed class User
    {
        public string Name { get; set; }
        public string Pin { get; set; }
        /// <summary>True while the user's personal shift is open.</summary>
        public bool IsSessionOpen { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public sealed class TerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class RestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public TerminalsGroup TerminalsGroup { get; set; }
        public bool KitchenCoursesEnabled { get; set; }
        public List<KitchenStatusInfo> KitchenStatuses { get; set; } = new List<KitchenStatusInfo>();
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string KitchenName { get; }
        string OuterEconomicActivityNomenclatureCode { get; }
    }

    public sealed class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string KitchenName { get; set; }
        public string OuterEconomicActivityNomenclatureCode { get; set; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public enum KitchenOrderItemProcessingStatus
    {
        Idle,
        Processing1,
        Processing2,
        Processing3,
        Processing4,
        Processed,
        Served
    }

    public sealed class KitchenStatusInfo
    {
        public KitchenOrderItemProcessingStatus Status { get; set; }
        public string Name { get; set; }
    }

    public interface IKitchenOrder
    {
        Guid Id { get; }
        int Number { get; }
        Guid BaseOrderId { get; }
        User Waiter { get; }
        Table Table { get; }
        OrderType OrderType { get; }
        IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
    }

    public interface IKitchenOrderCookingItem
    {
        Guid Id { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
    }

    public interface IKitchenOrderModifierItem : IKitchenOrderCookingItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
    }

    public interface IKitchenOrderProductItem : IKitchenOrderModifierItem
    {
        bool Deleted { get; }
        ItemComment Comment { get; }
        RestaurantSection Kitchen { get; }
        int Course { get; }
        TimeSpan? CookingTime { get; }
        DateTime PrintTime { get; }
        IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; }
    }

    public sealed class ItemComment
    {
        public string Comment { get; set; }
    }

    public sealed class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public Guid BaseOrderId { get; set; }
        public User Waiter { get; set; }
        public Table Table { get; set; }
        public OrderType OrderType { get; set; }
        public List<KitchenOrderProductItem> Items { get; set; } = new List<KitchenOrderProductItem>();
        IReadOnlyList<IKitchenOrderCookingItem> IKitchenOrder.Items => Items;
    }

    public class KitchenOrderModifierItem : IKitchenOrderModifierItem
    {
        public Guid Id { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        public Product Product { get; set; }
        public decimal Amount { get; set; }
        IProduct IKitchenOrderModifierItem.Product => Product;
    }

    public sealed class KitchenOrderProductItem : KitchenOrderModifierItem, IKitchenOrderProductItem
    {
        public bool Deleted { get; set; }
        public ItemComment Comment { get; set; }
        public RestaurantSection Kitchen { get; set; }
        public int Course { get; set; }
        public TimeSpan? CookingTime { get; set; }
        public DateTime PrintTime { get; set; }
        public List<KitchenOrderModifierItem> Modifiers { get; set; } = new List<KitchenOrderModifierItem>();
        IReadOnlyList<IKitchenOrderModifierItem> IKitchenOrderProductItem.Modifiers => Modifiers;
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryPickUp
    }

    public sealed class OrderType
    {
        public string Name { get; set; }
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public sealed class Table
    {
        public int Number { get; set; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IReadOnlyList<string> Guests { get; }
        IReadOnlyList<IOrderProductItem> Items { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DateTime ExpectedDeliverTime { get; }
    }

    public interface IOrderProductItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        string CommodityMark { get; }
    }

    public class Order : IOrder, IOrderStub
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        /// <summary>Guest names.</summary>
        public List<string> Guests { get; set; } = new List<string>();
        public List<OrderProductItem> Items { get; set; } = new List<OrderProductItem>();
        IReadOnlyList<string> IOrder.Guests => Guests;
        IReadOnlyList<IOrderProductItem> IOrder.Items => Items;
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public DateTime ExpectedDeliverTime { get; set; }
    }

    public sealed class OrderProductItem : IOrderProductItem, IOrderProductItemStub
    {
        public Guid Id { get; set; }
        public Product Product { get; set; }
        public string CommodityMark { get; set; }
        IProduct IOrderProductItem.Product => Product;
    }
}
