// Stand-in for the cloud transport service's contracts: order types shared by requests to and from the Front.
using System;
using iikoTransport.Common.Contracts;
using Newtonsoft.Json;

namespace iikoTransport.OrdersService.Contracts.Front.Common
{
    public enum OrderServiceType
    {
        Common,
        DeliveryByCourier,
        DeliveryByClient
    }

    public enum DeliveryStatus
    {
        Unconfirmed,
        New,
        Waiting,
        ReadyForDelivery,
        OnWay,
        Delivered,
        Closed,
        Cancelled
    }

    public enum ClientDeliveryStatus
    {
        Unconfirmed,
        WaitCooking,
        CookingStarted,
        CookingCompleted,
        Waiting,
        OnWay,
        Delivered,
        Closed,
        Cancelled
    }

    public enum Gender
    {
        NotSpecified,
        Male,
        Female,
        Unspecified = NotSpecified
    }

    public enum PaymentTypeKind
    {
    }

    public enum ReserveCancelReason
    {
        Other,
        ClientRefused,
        ClientNotAppeared,
        NotCome,
        Unknown
    }

    public enum IikoCardSearchScope
    {
        None,
        Local,
        Server,
        PublicSite,
        InternetServer,
        PreprocessingResult,
        Organization,
        Department,
        TerminalGroups,
        VenueGroup,
        AllVenueGroups,
        AllOrganizations
    }

    public interface ICustomer
    {
        Guid? Id { get; }
        string Name { get; }
        string Surname { get; }
        string Comment { get; }
        string Email { get; }
        DateTime? Birthdate { get; }
        bool? ShouldReceiveOrderStatusNotifications { get; }
        Gender Gender { get; }
    }

    public record PriceCategory(Guid Id, string Name);

    public class ChequeAdditionalInfo
    {
        public bool NeedReceipt { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string SettlementPlace { get; set; }
    }

    [JsonConverter(typeof(SubtypeConverter))]
    public abstract class PaymentAdditionalData
    {
        public string Type => GetType().Name;
    }

    public class IikoCardPaymentAdditionalData : PaymentAdditionalData
    {
        public IikoCardPaymentAdditionalData(string credential, IikoCardSearchScope searchScope)
        {
            Credential = credential;
            SearchScope = searchScope;
        }

        public string Credential { get; set; }
        public IikoCardSearchScope SearchScope { get; set; }
    }

    public class ExternalPaymentAdditionalData : PaymentAdditionalData
    {
        public string CustomData { get; set; }
    }
}
