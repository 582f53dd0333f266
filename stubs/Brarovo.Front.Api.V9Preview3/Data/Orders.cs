// Stand-in for the Front API contract: orders, order items, combos, discounts and external data.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors.Stubs;

namespace Brarovo.Front.Api.Data.Orders
{
    public interface IOrder : IVersionedEntity, IOrderStub
    {
        int Number { get; }
        OrderStatus Status { get; }
        IOrderType OrderType { get; }
        string OriginName { get; }
        string TabName { get; }
        DateTime OpenTime { get; }
        DateTime? BillTime { get; }
        DateTime? CloseTime { get; }
        int EstimatedGuestsCount { get; }
        bool IsBanquetOrder { get; }
        IUser Waiter { get; }
        IPriceCategory PriceCategory { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        Guid? StornedOrderId { get; }
        IReadOnlyList<Guid> CustomerIds { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IOrderCombo> Combos { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IPaymentItem> Donations { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        IIikoCard51OrderInfo IikoCard51Info { get; }
    }

    public interface IDeliveryOrder : IOrder, IDeliveryOrderStub
    {
        Guid DeliveryId { get; }
        Guid? SourceId { get; }
        DeliveryStatus DeliveryStatus { get; }
        IClient Client { get; }
        string ClientName { get; }
        string Phone { get; }
        string PhoneExtension { get; }
        string Email { get; }
        IAddress Address { get; }
        double? Latitude { get; }
        double? Longitude { get; }
        string Zone { get; }
        string Comment { get; }
        bool IsAsap { get; }
        decimal FullSum { get; }
        bool SplitBetweenPersons { get; }
        int? IndexInCourierRoute { get; }
        TimeSpan? Duration { get; }
        DateTime CreateTime { get; }
        DateTime ExpectedDeliverTime { get; }
        DateTime? ConfirmTime { get; }
        DateTime? PrintTime { get; }
        DateTime? CookingFinishTime { get; }
        DateTime? PackedTime { get; }
        DateTime? SendTime { get; }
        DateTime? ActualDeliverTime { get; }
        DateTime? DeliveryCloseTime { get; }
        DateTime? CancelTime { get; }
        DateTime? PredictedCookingCompleteTime { get; }
        DateTime? PredictedDeliveryTime { get; }
        IDeliveryCancelCause CancelCause { get; }
        string CancelComment { get; }
        IUser Courier { get; }
        bool IsCourierSelectedManually { get; }
        IUser DeliveryOperator { get; }
        IMarketingSource MarketingSource { get; }
        bool HasProblem { get; }
        string ProblemComment { get; }
        object ExternalCourierServiceData { get; }
        Guid? MovedFromDeliveryId { get; }
        Guid? MovedToDeliveryId { get; }
        Guid? MovedFromTerminalGroupId { get; }
        Guid? MovedToTerminalGroupId { get; }
    }

    public interface IOrderGuestItem : IEntity, IOrderGuestItemStub
    {
    }

    public interface IOrderItem : IEntity
    {
    }

    public interface IOrderRootItem : IOrderItem
    {
        bool Deleted { get; }
        IDeletionMethod DeletionMethod { get; }
        DateTime? PrintTime { get; }
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
        bool Deleted { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem, IOrderCookingItemStub
    {
        OrderItemStatus Status { get; }
        decimal Amount { get; }
        IProductSize Size { get; }
        IOrderItemComment Comment { get; }
        TimeSpan? CookingTime { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem, IOrderProductItemStub
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        bool IsPricePredefined { get; }
        decimal ResultSum { get; }
        double TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
        IReadOnlyList<IReadOnlyList<OrderItemIdentifierCode>> Codes { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem, IOrderCompoundItemStub
    {
        ICompoundItemTemplate Template { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderCompoundItemComponent : IEntity, IOrderCompoundItemComponentStub
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Cost { get; }
        bool IsPricePredefined { get; }
        decimal ResultSum { get; }
        double TaxPercent { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderModifierItem : IOrderItem, IOrderModifierItemStub
    {
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
        decimal Amount { get; }
        bool AmountIndependentOfParentAmount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        bool IsPricePredefined { get; }
        decimal ResultSum { get; }
        double TaxPercent { get; }
        bool Deleted { get; }
        IDeletionMethod DeletionMethod { get; }
        IReadOnlyList<IReadOnlyList<OrderItemIdentifierCode>> Codes { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
        OrderItemStatus Status { get; }
        decimal Cost { get; }
    }

    public interface IOrderCombo : IEntity
    {
        string Name { get; }
        int Amount { get; }
        decimal Price { get; }
        Guid SourceActionId { get; }
        IProductSize Size { get; }
        Dictionary<ComboGroupIdAndName, Guid> OrderRootItemsByGroups { get; }
    }

    public struct ComboGroupIdAndName
    {
        public ComboGroupIdAndName(Guid groupId, string groupName)
        {
            GroupId = groupId;
            GroupName = groupName;
        }

        public Guid GroupId { get; }
        public string GroupName { get; }
    }

    public interface IDiscountCard
    {
        string CardNumber { get; }
        IDiscountType DiscountType { get; }
    }

    public interface IDiscountType : IEntity
    {
        string Name { get; }
        bool CanApplySelectively { get; }
        bool DiscountByFlexibleSum { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
        bool IsSelectivelyApplied { get; }
    }

    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }

    public interface ISelectiveDiscountItemSettings
    {
        IReadOnlyList<IOrderProductItem> Products { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
        IReadOnlyList<IOrderCompoundItemComponent> CompoundItemComponents { get; }
    }

    public sealed class CardLoyaltyDiscount
    {
        public Guid MarketingCampaignId { get; set; }
        public string MarketingCampaignName { get; set; }
        public DiscountForOrderItem[] Discounts { get; set; }
    }

    public sealed class DiscountForOrderItem
    {
        public DiscountForOrderItem(Guid orderItemId, decimal sum, decimal amount)
        {
            OrderItemId = orderItemId;
            Sum = sum;
            Amount = amount;
        }

        public Guid OrderItemId { get; }
        public decimal Sum { get; }
        public decimal Amount { get; }
    }

    public interface IIikoCard51Coupon
    {
        string Number { get; }
    }

    public interface IIikoCard51OrderInfo
    {
        IIikoCard51Coupon Coupon { get; }
        IReadOnlyList<Guid> AppliedManualConditions { get; }
    }

    public interface IRemovalType : IEntity
    {
        string Name { get; }
        WriteoffType WriteoffType { get; }
    }

    public interface IDeletionMethod
    {
        Guid Id { get; }
        string Comment { get; }
        IRemovalType RemovalType { get; }
    }

    public sealed class WriteoffOptions
    {
        private WriteoffOptions(IRemovalType removalType, WriteoffType writeoffType, IUser user)
        {
            RemovalType = removalType ?? throw new ArgumentNullException(nameof(removalType));
            WriteoffType = writeoffType;
            User = user;
        }

        public IRemovalType RemovalType { get; }
        public WriteoffType WriteoffType { get; }
        public IUser User { get; }

        public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new WriteoffOptions(removalType, WriteoffType.None, null);
        public static WriteoffOptions WriteoffToCafe(IRemovalType removalType) => new WriteoffOptions(removalType, WriteoffType.Cafe, null);
        public static WriteoffOptions WriteoffToWaiter(IRemovalType removalType) => new WriteoffOptions(removalType, WriteoffType.Waiter, null);
        public static WriteoffOptions WriteoffToUser(IRemovalType removalType, IUser user) =>
            new WriteoffOptions(removalType, WriteoffType.User, user ?? throw new ArgumentNullException(nameof(user)));
    }

    [Flags]
    public enum WriteoffType
    {
        None = 0,
        Cafe = 1,
        Waiter = 2,
        User = 4
    }

    public sealed class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic = false, bool isUserData = false)
        {
            Value = value;
            IsPublic = isPublic;
            IsUserData = isUserData;
        }

        public string Value { get; }
        public bool IsPublic { get; }
        public bool IsUserData { get; }
    }

    public interface ISplitOrderCheckResult
    {
        CheckSplitRequiredResult CheckSplitRequiredResult { get; }
    }

    public sealed class OrderItemIdentifierCode
    {
        public OrderItemIdentifierCode(Guid id, IdentifierCode code, IdentifierCodeFlags flags)
        {
            Id = id;
            Code = code ?? throw new ArgumentNullException(nameof(code));
            Flags = flags;
        }

        public Guid Id { get; }
        public IdentifierCode Code { get; }
        public IdentifierCodeFlags Flags { get; }
    }

    public sealed class IdentifierCode
    {
        public IdentifierCode(string value)
        {
            Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string Value { get; }
    }

    [Flags]
    public enum IdentifierCodeFlags
    {
        None = 0
    }

    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemStatus
    {
        Added,
        PrintedNotCooking,
        CookingStarted,
        CookingCompleted,
        Served
    }

    public enum OrderItemCourse
    {
        Undefined, Unspecified, Vip, First, Second, Third, Fourth, Fifth, Sixth, Seventh, Eighth, Ninth, Tenth
    }

    public enum CheckSplitRequiredResult
    {
        CheckSplitNotRequired,
        CheckSplitRequiredAutomatic,
        CheckSplitRequiredManual
    }
}
