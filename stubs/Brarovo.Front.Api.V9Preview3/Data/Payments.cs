// Stand-in for the Front API contract: payment types, payment items and their additional data.
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.Data.Payments
{
    public interface IPaymentType : IEntity
    {
        string Name { get; }
        PaymentTypeKind Kind { get; }
        bool CanBeExternalProcessed { get; }
    }

    public interface IPaymentItem : IEntity
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsPreliminary { get; }
        bool IsPrepay { get; }
        bool IsExternal { get; }
        bool IsProcessedExternally { get; }
        bool IsFiscalizedExternally { get; }
        IDonationType DonationType { get; }
        IPaymentItemAdditionalData AdditionalData { get; }
    }

    public interface IDonationType : IEntity
    {
        string Name { get; }
    }

    public interface IPaymentItemAdditionalData
    {
    }

    public sealed class CardPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public CardPaymentItemAdditionalData(string number, string customData, string cardType)
        {
            Number = number;
            CustomData = customData;
            CardType = cardType;
        }

        public string Number { get; }
        public string CustomData { get; }
        public string CardType { get; }
    }

    public sealed class IikoCard51PaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public IikoCard51SearchScope SearchScope { get; set; }
        public string Credential { get; set; }
    }

    public sealed class ExternalPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    public sealed class ChequeAdditionalInfo
    {
        public ChequeAdditionalInfo(bool needReceipt, string phone, string email, string settlementPlace)
        {
            NeedReceipt = needReceipt;
            Phone = phone;
            Email = email;
            SettlementPlace = settlementPlace;
        }

        public bool NeedReceipt { get; }
        public string Phone { get; }
        public string Email { get; }
        public string SettlementPlace { get; }
    }

    public enum PaymentTypeKind
    {
        Cash = 1,
        Card = 2,
        Credit = 3
    }

    public enum PaymentStatus
    {
        New,
        Processed,
        Storned,
        Cancelled
    }

    public enum IikoCard51SearchScope
    {
        None, Local, Server, WebServer, InternetServer, PreprocessingResult, TerminalGroups, Department,
        Organization, AllOrganizations, VenueGroup, AllVenueGroups
    }
}
