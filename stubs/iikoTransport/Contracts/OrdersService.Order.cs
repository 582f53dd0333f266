// Stand-in for the cloud transport service's contracts: orders sent by the Front (order parts).
using System;
using iikoTransport.Common.Contracts;
using iikoTransport.OrdersService.Contracts.Front.Common;
using Newtonsoft.Json;

namespace iikoTransport.OrdersService.Contracts.Front.Outcoming.Order
{
    public record NamedEntity(Guid Id, string Name);
    public record CancelCause(Guid Id, string Name) : NamedEntity(Id, Name);
    public record City(Guid Id, string Name) : NamedEntity(Id, Name);
    public record CompoundItemTemplate(Guid Id, string Name) : NamedEntity(Id, Name);
    public record DiscountType(Guid Id, string Name) : NamedEntity(Id, Name);
    public record MarketingSource(Guid Id, string Name) : NamedEntity(Id, Name);
    public record Product(Guid Id, string Name) : NamedEntity(Id, Name);
    public record ProductGroup(Guid Id, string Name) : NamedEntity(Id, Name);
    public record ProductSize(Guid Id, string Name) : NamedEntity(Id, Name);
    public record Region(Guid Id, string Name) : NamedEntity(Id, Name);
    public record RemovalType(Guid Id, string Name) : NamedEntity(Id, Name);
    public record TipsType(Guid Id, string Name) : NamedEntity(Id, Name);
    public record Conception(Guid Id, string Name, string Code) : NamedEntity(Id, Name);
    public record Employee(Guid Id, string Name, string Phone) : NamedEntity(Id, Name);
    public record OrderType(Guid Id, string Name, OrderServiceType OrderServiceType) : NamedEntity(Id, Name);
    public record PaymentType(Guid Id, string Name, PaymentTypeKind Kind) : NamedEntity(Id, Name);
    public record Street(Guid Id, string Name, City City) : NamedEntity(Id, Name);

    public record Address(Street Street, string Index, string House, string Building, string Flat, string Entrance, string Floor,
        string Doorphone, Region Region, string Line1, string Line2);

    public record Coordinates(double Latitude, double Longitude);

    public record DeliveryPoint(Coordinates Coordinates, Address Address, string ExternalCartographyId, string Comment);

    [JsonConverter(typeof(SubtypeConverter))]
    public abstract record Customer
    {
        public string Type => GetType().Name;
    }

    public record AnonymousCustomer(string Name) : Customer;

    public record RegularCustomer(Guid Id, string Name, string Surname, string Comment, Gender Gender, bool InBlacklist,
        string BlacklistReason, DateTime? Birthdate) : Customer;

    public record CancelInfo(DateTime WhenCancelled, CancelCause Cause, string Comment);

    public record CourierInfo(Employee Courier, bool IsCourierSelectedManually);

    public record Problem(bool? HasProblem, string Description);

    public record GuestsInfo(uint Count, bool SplitBetweenPersons);

    public record ComboItemInformation(Guid ComboId, Guid ComboSourceId, Guid ComboGroupId, string ComboGroupName);

    public record DeletionMethod(Guid Id, string Comment, RemovalType RemovalType);

    public record ItemDeletedInfo(DeletionMethod DeletionMethod);

    public record IdentifierCode(string Value);

    public record OrderItemIdentifierCode(Guid Id, IdentifierCode Code, string[] Flags);

    public enum ChequeItemCategory
    {
        Product,
        Service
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
        Unspecified,
        Vip,
        First,
        Second,
        Third,
        Fourth,
        Fifth,
        Sixth,
        Seventh,
        Eighth,
        Ninth,
        Tenth
    }

    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public record OrderItemModifier(Product Product, decimal Amount, bool AmountIndependentOfParentAmount, OrderItemIdentifierCode[][] Codes,
        ProductGroup ProductGroup, decimal Price, bool IsPricePredefined, decimal Cost, decimal ResultSum, ItemDeletedInfo Deleted,
        double TaxPercent, ChequeItemCategory Category, Guid? PositionId, int? DefaultAmount, bool? HideIfDefaultAmount, int? FreeOfChargeAmount);

    [JsonConverter(typeof(SubtypeConverter))]
    public abstract record OrderItem(OrderItemStatus Status, ItemDeletedInfo Deleted, DateTime? PrintTime, ComboItemInformation ComboInformation)
    {
        public string Type => GetType().Name;
    }

    public record ProductOrderItem(OrderItemStatus Status, ItemDeletedInfo Deleted, decimal Amount, string Comment, DateTime? PrintTime,
        ProductSize Size, ComboItemInformation ComboInformation, Product Product, OrderItemModifier[] Modifiers, OrderItemIdentifierCode[][] Codes,
        decimal Price, decimal Cost, bool IsPricePredefined, decimal ResultSum, double TaxPercent, ChequeItemCategory Category, Guid? PositionId)
        : OrderItem(Status, Deleted, PrintTime, ComboInformation);

    public record CompoundOrderItemComponent(Product Product, OrderItemModifier[] Modifiers, decimal Price, decimal Amount, decimal Cost,
        bool IsPricePredefined, decimal ResultSum, double TaxPercent, ChequeItemCategory Category, Guid? PositionId);

    public record CompoundOrderItem(OrderItemStatus Status, ItemDeletedInfo Deleted, decimal Amount, string Comment, DateTime? PrintTime,
        ProductSize Size, ComboItemInformation ComboInformation, CompoundOrderItemComponent PrimaryComponent,
        CompoundOrderItemComponent SecondaryComponent, OrderItemModifier[] CommonModifiers, CompoundItemTemplate Template)
        : OrderItem(Status, Deleted, PrintTime, ComboInformation);

    public record ServiceOrderItem(OrderItemStatus Status, ItemDeletedInfo Deleted, DateTime? PrintTime, Product Service, decimal Cost)
        : OrderItem(Status, Deleted, PrintTime, null);

    public record OrderCombo(Guid Id, string Name, int Amount, decimal Price, Guid SourceId, ProductSize Size);

    public record PaymentItem(PaymentType PaymentType, decimal Sum, bool IsPreliminary, bool IsPrepay, bool IsExternal, bool IsProcessedExternally,
        PaymentAdditionalData AdditionalData, bool IsFiscalizedExternally);

    public record TipsPaymentItem(PaymentType PaymentType, decimal Sum, bool IsPreliminary, bool IsPrepay, bool IsExternal,
        bool IsProcessedExternally, PaymentAdditionalData AdditionalData, bool IsFiscalizedExternally, TipsType TipsType)
        : PaymentItem(PaymentType, Sum, IsPreliminary, IsPrepay, IsExternal, IsProcessedExternally, AdditionalData, IsFiscalizedExternally);

    public record PositionWithSum(Guid PositionId, decimal Sum);

    public record DiscountItem(DiscountType DiscountType, decimal Sum, Guid[] SelectivePositions, PositionWithSum[] SelectivePositionsWithSum);

    public record IikoCard5Info(string Coupon, Guid[] AppliedManualConditions);

    public record ExternalCourierServiceData;

    public record ExternalData(string Key, string Value);

    public enum CommandType
    {
        CreateOrder
    }

    public record ExecutionData(DateTime StartTime, long Duration, CommandType CommandType);
}
