// Stand-in for the cloud transport service's contracts: changes of existing delivery orders sent to the Front.
using System;
using iikoTransport.Common.Contracts;
using iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using Newtonsoft.Json;

namespace iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder
{
    public abstract class OrderChangeRequest
    {
        public Guid OrderId { get; set; }
    }

    public class ChangeCompleteBeforeRequest : OrderChangeRequest
    {
        public DateTime NewCompleteBefore { get; set; }
    }

    public class ChangeDeliveryCommentRequest : OrderChangeRequest
    {
        public string Comment { get; set; }
    }

    public class ChangeDeliveryConfirmTimeRequest : OrderChangeRequest
    {
        public DateTime? ConfirmTime { get; set; }
    }

    public class ChangeDeliveryOperatorRequest : OrderChangeRequest
    {
        public Guid OperatorId { get; set; }
    }

    public class ChangeDeliveryPointRequest : OrderChangeRequest
    {
        public DeliveryPoint NewDeliveryPoint { get; set; }
        public bool AutoCreateStreet { get; set; }
    }

    public class ChangeExternalDataRequest : OrderChangeRequest
    {
        public ExternalData[] ExternalData { get; set; }
    }

    public class ChangePaymentsRequest : OrderChangeRequest
    {
        public Payment[] Payments { get; set; }
        public TipsPayment[] Tips { get; set; }
    }

    [JsonConverter(typeof(SubtypeConverter))]
    public abstract class ChangeServiceTypeRequest : OrderChangeRequest
    {
        public string Type => GetType().Name;
    }

    public class ChangeServiceTypeDeliveryByClient : ChangeServiceTypeRequest
    {
    }

    public class ChangeServiceTypeDeliveryByCourier : ChangeServiceTypeRequest
    {
        public DeliveryPoint DeliveryPoint { get; set; }
        public bool AutoCreateStreet { get; set; }
    }

    public class ChangeSet
    {
        public OrderItem[] Items { get; set; }
        public Combo[] Combos { get; set; }
        public Payment[] Payments { get; set; }
        public DiscountsInfo DiscountsInfo { get; set; }
        public IikoCard5Info IikoCard5Info { get; set; }
        public string Comment { get; set; }
    }

    public class FullOrderUpdateRequest
    {
        public Guid UpdateId { get; set; }
        public Incoming.CreateOrderRequest Order { get; set; }
        public ChangeSet Add { get; set; }
        public ChangeSet Delete { get; set; }
        public int? GuestsCount { get; set; }
        public Guid? RemovalTypeId { get; set; }
        public string RemovalComment { get; set; }
        public bool SetCommentToNull { get; set; }
    }

    public record OrderPaymentItem(decimal Sum, Guid PaymentTypeId, bool IsProcessedExternally);
}
