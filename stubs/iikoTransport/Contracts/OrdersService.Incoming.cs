// Stand-in for the cloud transport service's contracts: order, reserve and table order commands sent to the Front.
using System;
using iikoTransport.OrdersService.Contracts.Front.Common;
using iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using iikoTransport.OrdersService.Contracts.Front.Incoming.MobileOrdersSync;
using iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder;

namespace iikoTransport.OrdersService.Contracts.Front.Incoming
{
    public class CreateOrderRequest : OrderBase
    {
        public Guid Id { get; set; }
        public Guid DeliveryId { get; set; }
        public OrderServiceType? OrderServiceType { get; set; }
        public DateTime CompleteBefore { get; set; }
        public string Phone { get; set; }
        public string PhoneExtension { get; set; }
        public Customer Customer { get; set; }
        public GuestsInfo Guests { get; set; }
        public DeliveryPoint DeliveryPoint { get; set; }
        public bool AutoCreateStreet { get; set; }
        public string Comment { get; set; }
        public bool Confirmed { get; set; }
        public int? DeliveryDuration { get; set; }
        public string DeliveryZone { get; set; }
        public string ExternalNumber { get; set; }
        public bool HasIikoCardDiscounts { get; set; }
        public Guid? MarketingSourceId { get; set; }
        public Guid? OperatorId { get; set; }
        public Guid? PriceCategoryId { get; set; }
        public TipsPayment[] Tips { get; set; }
    }

    public class CreateTableOrderRequest : OrderBase
    {
        public Guid ExternalId { get; set; }
        public Guid[] TableIds { get; set; }
        public RegularCustomer Customer { get; set; }
        public string Phone { get; set; }
        public int? GuestsCount { get; set; }
        public string TabName { get; set; }
        public string ExternalNumber { get; set; }
        public TipsPayment[] Tips { get; set; }
        public bool AutoServicePrint { get; set; }
    }

    public class CreateReserveRequest
    {
        public Guid Id { get; set; }
        public RegularCustomer Customer { get; set; }
        public string Phone { get; set; }
        public Guid[] TableIds { get; set; }
        public OrderBase Order { get; set; }
        public DateTime EstimatedStartTime { get; set; }
        public string EventType { get; set; }
        public string ExternalNumber { get; set; }
        public int GuestsCount { get; set; }
        public string Comment { get; set; }
        public int DurationInMinutes { get; set; }
        public bool ShouldRemind { get; set; }
    }

    public class CancelReserveRequest
    {
        public Guid ReserveId { get; set; }
        public ReserveCancelReason CancelReason { get; set; }
    }

    public class ChangeReserveTablesRequest
    {
        public Guid ReserveId { get; set; }
        public Guid[] TableIds { get; set; }
    }

    public class ChangeReserveEstimatedStartTimeRequest
    {
        public Guid ReserveId { get; set; }
        public DateTime NewEstimatedStartTime { get; set; }
    }

    public class AddOrderItemsRequest
    {
        public Guid OrderId { get; set; }
        public Guid? ReserveId { get; set; }
        public OrderItem[] Items { get; set; }
        public Combo[] Combos { get; set; }
        public bool AutoServicePrint { get; set; }
    }

    public class ChangeBanquetOrderItemsRequest
    {
        public Guid OrderId { get; set; }
        public Guid ReserveId { get; set; }
        public OrderItem[] Items { get; set; }
        public Combo[] Combos { get; set; }
    }

    public class AddOrderPaymentsRequest
    {
        public Guid OrderId { get; set; }
        public Guid? ReserveId { get; set; }
        public Payment[] Payments { get; set; }
        public TipsPayment[] Tips { get; set; }
    }

    public class AddCustomerToTableOrderRequest
    {
        public Guid OrderId { get; set; }
        public RegularCustomer Customer { get; set; }
    }

    public class CancelOrderRequest
    {
        public Guid OrderId { get; set; }
        public Guid? CancelCauseId { get; set; }
        public string CancelComment { get; set; }
        public Guid? MovedOrderId { get; set; }
        public Guid? RemovalTypeId { get; set; }
        public string RemovalComment { get; set; }
        public Guid? UserIdForWriteoff { get; set; }
    }

    public class CancelTableOrderRequest
    {
        public Guid OrderId { get; set; }
        public Guid? RemovalTypeId { get; set; }
        public string RemovalComment { get; set; }
        public Guid? UserIdForWriteoff { get; set; }
    }

    public class CloseOrderRequest
    {
        public Guid OrderId { get; set; }
        public ChequeAdditionalInfo ChequeAdditionalInfo { get; set; }
        public DateTime? DeliveryDate { get; set; }
    }

    public class ChangeDriverInfoRequest
    {
        public Guid OrderId { get; set; }
        public Guid? DriverId { get; set; }
    }

    public class InitTableOrderRequest
    {
        public Guid[] TableIds { get; set; }
    }

    public class InitTableOrderByPosOrderRequest
    {
        public Guid[] PosOrderIds { get; set; }
    }

    public class PrintDeliveryBillRequest
    {
        public Guid OrderId { get; set; }
    }

    public class UpdateDeliveryStatusRequest
    {
        public Guid OrderId { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public DateTime? DeliveryDate { get; set; }
    }

    public class UpdateOrderCourierRequest
    {
        public Guid OrderId { get; set; }
        public Guid CourierId { get; set; }
    }

    public class UpdateOrderEcsRequest
    {
        public Guid OrderId { get; set; }
        public Guid? ServiceId { get; set; }
        public string ServiceName { get; set; }
    }

    public class UpdateOrderPaymentsRequest
    {
        public Guid OrderId { get; set; }
        public OrderPaymentItem[] PaymentItems { get; set; }
    }

    public class UpdateOrderProblemRequest
    {
        public Guid OrderId { get; set; }
        public bool HasProblem { get; set; }
        public string Problem { get; set; }
    }

    public class MobileOrdersSyncRequest
    {
        public long SyncRevision { get; set; }
        public UpdatedDeliveryOrder[] ChangedDeliveries { get; set; }
    }
}

namespace iikoTransport.OrdersService.Contracts.Front.Incoming.MobileOrdersSync
{
    public enum MobileDeliveryStatus
    {
        Confirmed,
        Delivered,
        Closed
    }

    public class ProblemInfo
    {
        public bool HasProblem { get; set; }
        public string Problem { get; set; }
    }

    public class UpdatedDeliveryOrder
    {
        public Guid Id { get; set; }
        public MobileDeliveryStatus DeliveryStatus { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public OrderPaymentItem[] PaymentItems { get; set; }
        public ProblemInfo Problem { get; set; }
    }
}
