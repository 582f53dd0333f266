// Stand-in for the cloud transport service's contracts: orders, reserves and kitchen orders sent by the Front.
using System;
using System.Collections.Generic;
using iikoTransport.OrdersService.Contracts.Front.Common;
using iikoTransport.OrdersService.Contracts.Front.Outcoming.Errors;
using iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder;
using iikoTransport.OrdersService.Contracts.Front.Outcoming.Order;
using iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve;
using TerminalGroup = iikoTransport.OrdersService.Contracts.Front.Outcoming.Common.TerminalGroup;

namespace iikoTransport.OrdersService.Contracts.Front.Outcoming
{
    public record UpdateOrderBaseRequest(Guid Id, decimal Sum, int Number, string SourceKey, OrderStatus Status, DateTime? WhenBillPrinted,
        DateTime? WhenClosed, Conception Conception, GuestsInfo GuestsInfo, OrderItem[] Items, OrderCombo[] Combos, PaymentItem[] Payments,
        DiscountItem[] Discounts, OrderType OrderType, long Timestamp, long Revision, TerminalGroup TerminalGroup, decimal ProcessedPaymentsSum,
        Guid? StornedOrderId, IikoCard5Info IikoCard5Info, ExecutionData ExecutionData);

    public record UpdateOrderRequest(Guid Id, Guid DeliveryId, Guid? SourceId, Customer Customer, string Phone, string PhoneExtension,
        DeliveryPoint DeliveryPoint, decimal Sum, int Number, string SourceKey, OrderStatus Status, DeliveryStatus DeliveryStatus,
        CancelInfo CancelInfo, CourierInfo CourierInfo, DateTime CompleteBefore, DateTime WhenCreated, DateTime? WhenConfirmed,
        DateTime? WhenPrinted, DateTime? WhenCookingCompleted, DateTime? WhenBillPrinted, DateTime? WhenSended, DateTime? WhenDelivered,
        DateTime? WhenClosed, string Comment, Problem Problem, Employee Operator, Conception Conception, MarketingSource MarketingSource,
        long? DeliveryDuration, GuestsInfo GuestsInfo, OrderItem[] Items, OrderCombo[] Combos, PaymentItem[] Payments, DiscountItem[] Discounts,
        OrderType OrderType, int? IndexInCourierRoute, long Timestamp, long Revision, TerminalGroup TerminalGroup,
        ExternalCourierServiceData ExternalCourierServiceData, Guid? MovedFromDeliveryId, Guid? MovedFromTerminalGroupId,
        Guid? MovedToDeliveryId, Guid? MovedToTerminalGroupId, TipsPaymentItem[] Tips, string ExternalNumber, Guid? MovedDeliveryId,
        decimal ProcessedPaymentsSum, Guid? StornedOrderId, IikoCard5Info IikoCard5Info, ExecutionData ExecutionData, string Zone,
        ClientDeliveryStatus? ClientDeliveryStatus, bool IsAsap, DateTime? WhenPacked, PriceCategory PriceCategory)
        : UpdateOrderBaseRequest(Id, Sum, Number, SourceKey, Status, WhenBillPrinted, WhenClosed, Conception, GuestsInfo, Items, Combos,
            Payments, Discounts, OrderType, Timestamp, Revision, TerminalGroup, ProcessedPaymentsSum, StornedOrderId, IikoCard5Info, ExecutionData);

    public record UpdateTableOrderRequest(Guid Id, Guid ExternalId, Guid[] TableIds, decimal Sum, int Number, string SourceKey, OrderStatus Status,
        DateTime? WhenBillPrinted, DateTime? WhenClosed, Conception Conception, GuestsInfo GuestsInfo, OrderItem[] Items, OrderCombo[] Combos,
        PaymentItem[] Payments, DiscountItem[] Discounts, OrderType OrderType, long Timestamp, long Revision, TerminalGroup TerminalGroup,
        RegularCustomer Customer, string Phone, TipsPaymentItem[] Tips, decimal ProcessedPaymentsSum, Guid? StornedOrderId, DateTime? WhenCreated,
        Employee Waiter, string TabName, SplitOrderBetweenCashRegisters? SplitOrderBetweenCashRegisters, IikoCard5Info IikoCard5Info,
        PriceCategory PriceCategory)
        : UpdateOrderBaseRequest(Id, Sum, Number, SourceKey, Status, WhenBillPrinted, WhenClosed, Conception, GuestsInfo, Items, Combos,
            Payments, Discounts, OrderType, Timestamp, Revision, TerminalGroup, ProcessedPaymentsSum, StornedOrderId, IikoCard5Info, null);

    public enum SplitOrderBetweenCashRegisters
    {
        No,
        RequiredAutomatic,
        RequiredManual
    }

    public record UpdateReserveRequest(Guid Id, Guid ReserveId, UpdateOrderBaseRequest Order, RegularCustomer Customer, int GuestsCount,
        string Comment, long DurationInMinutes, bool ShouldRemind, ReserveStatus Status, ReserveCancelReason? CancelReason, Table[] Tables,
        DateTime EstimatedStartTime, DateTime? GuestsComingTime, long Timestamp, TerminalGroup TerminalGroup, string Phone, string EventType);

    public record UpdateKitchenOrderRequest(Guid Id, Guid? OrderId, int Number, Guid TableId, Employee Waiter, KitchenOrderCookingItem[] Items,
        Guid BaseOrderId, OrderType OrderType, bool IsTopCookingPriority, int CookingPriority, TerminalGroup TerminalGroup, Guid? StornedOrderId,
        int? Revision);

    public record SaveOrderUpdatesRequest(UpdateOrderRequest[] Orders, long Revision);

    public record MobileOrdersSyncResponse(IReadOnlyCollection<UpdateOrderRequest> Orders, IReadOnlyCollection<CreateOrderErrorRequest> Errors);

    public record CreateReserveErrorRequest(Guid Id, TerminalGroup TerminalGroup, ErrorCode Code, string Message, string Description,
        long Timestamp, object AdditionalData);

    public record CreateOrderErrorRequest(Guid Id, TerminalGroup TerminalGroup, ErrorCode Code, string Message, string Description,
        long Timestamp, object AdditionalData, string ErrorReason)
        : CreateReserveErrorRequest(Id, TerminalGroup, Code, Message, Description, Timestamp, AdditionalData);

    public record DeleteOrderRequest(Guid Id, TerminalGroup TerminalGroup, long Timestamp);

    public record DeleteReserveRequest(Guid Id, TerminalGroup TerminalGroup, long Timestamp) : DeleteOrderRequest(Id, TerminalGroup, Timestamp);

    public record SaveFullOrderUpdateRequest(Guid UpdateId, UpdateOrderRequest Order, FullOrderUpdateError Error);

    public record SaveOrderExternalDataUpdatedRequest(Guid OrderId, ExternalData[] ExternalData);

    public record SaveOrderExternalDataDeletedRequest(Guid OrderId, string[] Keys);

    public record SendSmsRequest(Guid Id, string Phone, string Text, Guid TerminalGroupId);
}

namespace iikoTransport.OrdersService.Contracts.Front.Outcoming.Common
{
    public record TerminalGroup(Guid Id, string Name);
}

namespace iikoTransport.OrdersService.Contracts.Front.Outcoming.Errors
{
    public enum ErrorCode
    {
        Unknown
    }

    public enum UpdatingEntity
    {
    }

    public record FullOrderUpdateError(UpdatingEntity[] InconsistentEntities, ErrorCode Code, string Message, string Description);
}

namespace iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve
{
    public enum ReserveStatus
    {
        New,
        Started,
        Closed
    }

    public record Table(Guid Id, Guid RestaurantSectionId);
}

namespace iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder
{
    using iikoTransport.Common.Contracts;
    using iikoTransport.OrdersService.Contracts.Front.Outcoming.Order;
    using Newtonsoft.Json;

    public enum KitchenOrderItemProcessingStatus
    {
        NotStarted,
        InProgressStage1,
        InProgressStage2,
        InProgressStage3,
        InProgressStage4,
        Complete,
        Served
    }

    public record KitchenOrderModifierItem(decimal Amount, bool AmountIndependentOfParentAmount, Product Product, Guid KitchenId, bool Deleted,
        DateTime? EstimatedCookingBeginTime, DateTime? Processing1BeginTime, DateTime? Processing2BeginTime, DateTime? Processing3BeginTime,
        DateTime? Processing4BeginTime, DateTime? ProcessingCompleteTime, DateTime? ServeTime, KitchenOrderItemProcessingStatus ProcessingStatus,
        TimeSpan? CookingTime, bool? IsSeparate, Guid BaseOrderModifierId);

    [JsonConverter(typeof(SubtypeConverter))]
    public abstract record KitchenOrderCookingItem(OrderItemCourse Course, bool IsCookingStarted, DateTime PrintTime,
        DateTime? EstimatedCookingBeginTime, DateTime? Processing1BeginTime, DateTime? Processing2BeginTime, DateTime? Processing3BeginTime,
        DateTime? Processing4BeginTime, DateTime? ProcessingCompleteTime, DateTime? ServeTime, KitchenOrderItemProcessingStatus ProcessingStatus,
        TimeSpan? CookingTime, Guid KitchenId, ProductSize Size, bool Deleted, int ServeGroupNumber, string Comment, Guid BaseOrderItemId)
    {
        public string Type => GetType().Name;
    }

    public record KitchenOrderProductItem(OrderItemCourse Course, bool IsCookingStarted, DateTime PrintTime, DateTime? EstimatedCookingBeginTime,
        DateTime? Processing1BeginTime, DateTime? Processing2BeginTime, DateTime? Processing3BeginTime, DateTime? Processing4BeginTime,
        DateTime? ProcessingCompleteTime, DateTime? ServeTime, KitchenOrderItemProcessingStatus ProcessingStatus, TimeSpan? CookingTime,
        Guid KitchenId, ProductSize Size, bool Deleted, int ServeGroupNumber, string Comment, Guid BaseOrderItemId, decimal Amount,
        Product Product, KitchenOrderModifierItem[] Modifiers)
        : KitchenOrderCookingItem(Course, IsCookingStarted, PrintTime, EstimatedCookingBeginTime, Processing1BeginTime, Processing2BeginTime,
            Processing3BeginTime, Processing4BeginTime, ProcessingCompleteTime, ServeTime, ProcessingStatus, CookingTime, KitchenId, Size, Deleted,
            ServeGroupNumber, Comment, BaseOrderItemId);

    public record KitchenOrderCompoundItemComponent(Product Product, decimal Amount, KitchenOrderModifierItem[] Modifiers);

    public record KitchenOrderCompoundItem(OrderItemCourse Course, bool IsCookingStarted, DateTime PrintTime, DateTime? EstimatedCookingBeginTime,
        DateTime? Processing1BeginTime, DateTime? Processing2BeginTime, DateTime? Processing3BeginTime, DateTime? Processing4BeginTime,
        DateTime? ProcessingCompleteTime, DateTime? ServeTime, KitchenOrderItemProcessingStatus ProcessingStatus, TimeSpan? CookingTime,
        Guid KitchenId, ProductSize Size, bool Deleted, int ServeGroupNumber, string Comment, Guid BaseOrderItemId, CompoundItemTemplate Template,
        KitchenOrderCompoundItemComponent PrimaryComponent, KitchenOrderCompoundItemComponent SecondaryComponent,
        KitchenOrderModifierItem[] CommonModifiers)
        : KitchenOrderCookingItem(Course, IsCookingStarted, PrintTime, EstimatedCookingBeginTime, Processing1BeginTime, Processing2BeginTime,
            Processing3BeginTime, Processing4BeginTime, ProcessingCompleteTime, ServeTime, ProcessingStatus, CookingTime, KitchenId, Size, Deleted,
            ServeGroupNumber, Comment, BaseOrderItemId);
}
