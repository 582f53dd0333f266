// Stand-in for the cloud transport service's contracts: orders sent to the Front (order parts).
// Abstract parts (customer, item, payment, discount) are read by their "Type" property (see SubtypeConverter).
using System;
using System.Collections.Generic;
using iikoTransport.Common.Contracts;
using iikoTransport.OrdersService.Contracts.Front.Common;
using Newtonsoft.Json;

namespace iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder
{
    public class OrderBase
    {
        public Guid? OrderTypeId { get; set; }
        public string SourceKey { get; set; }
        public OrderItem[] Items { get; set; }
        public Combo[] Combos { get; set; }
        public Payment[] Payments { get; set; }
        public DiscountsInfo DiscountsInfo { get; set; }
        public IikoCard5Info IikoCard5Info { get; set; }
        public ExternalData[] ExternalData { get; set; }
        public ChequeAdditionalInfo ChequeAdditionalInfo { get; set; }
    }

    [JsonConverter(typeof(SubtypeConverter))]
    public abstract class Customer
    {
        public string Type => GetType().Name;
    }

    public class AnonymousCustomer : Customer
    {
        public string Name { get; set; }
    }

    public class RegularCustomer : Customer, ICustomer
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Comment { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public DateTime? Birthdate { get; set; }
        public bool? ShouldReceiveOrderStatusNotifications { get; set; }
        public Gender Gender { get; set; }
    }

    public class GuestsInfo
    {
        public int Count { get; set; }
        public bool IsSplitBetweenPersons { get; set; }
    }

    public class Street
    {
        public Guid? Id { get; set; }
        public string ClassifierId { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
    }

    public class Address
    {
        public Street Street { get; set; }
        public string Index { get; set; }
        public string House { get; set; }
        public string Building { get; set; }
        public string Flat { get; set; }
        public string Entrance { get; set; }
        public string Floor { get; set; }
        public string Doorphone { get; set; }
        public Guid? RegionId { get; set; }
        public string Line1 { get; set; }
    }

    public class Coordinates
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class DeliveryPoint
    {
        public Coordinates Coordinates { get; set; }
        public Address Address { get; set; }
        public string ExternalCartographyId { get; set; }
        public string Comment { get; set; }
    }

    public class ComboItemInformation
    {
        public Guid ComboId { get; set; }
        public Guid ComboGroupId { get; set; }
        public string ComboGroupName { get; set; }
    }

    public class Combo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Amount { get; set; }
        public decimal Price { get; set; }
        public Guid SourceId { get; set; }
        public Guid? ProgramId { get; set; }
        public Guid? SizeId { get; set; }
    }

    public class Modifier
    {
        public Guid ProductId { get; set; }
        public Guid? ProductGroupId { get; set; }
        public decimal Amount { get; set; }
        public decimal? Price { get; set; }
        public Guid? PositionId { get; set; }
    }

    [JsonConverter(typeof(SubtypeConverter))]
    public abstract class OrderItem
    {
        public string Type => GetType().Name;
        public Guid? ProductSizeId { get; set; }
        public decimal Amount { get; set; }
        public string Comment { get; set; }
        public ComboItemInformation ComboItemInformation { get; set; }
    }

    public class ProductOrderItem : OrderItem
    {
        public Guid ProductId { get; set; }
        public decimal? Price { get; set; }
        public Guid? PositionId { get; set; }
        public Modifier[] Modifiers { get; set; }
    }

    public class CompoundOrderItemComponent
    {
        public Guid ProductId { get; set; }
        public decimal? Price { get; set; }
        public Guid? PositionId { get; set; }
        public Modifier[] Modifiers { get; set; }
    }

    public class CompoundOrderItem : OrderItem
    {
        public CompoundOrderItemComponent PrimaryComponent { get; set; }
        public CompoundOrderItemComponent SecondaryComponent { get; set; }
        public Modifier[] CommonModifiers { get; set; }
    }

    [JsonConverter(typeof(SubtypeConverter))]
    public abstract class Payment
    {
        public string Type => GetType().Name;
        public Guid PaymentTypeId { get; set; }
        public decimal Sum { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsProcessedExternally { get; set; }
        public bool IsFiscalizedExternally { get; set; }
    }

    public class CashPayment : Payment
    {
    }

    public class CardPayment : Payment
    {
        public string Number { get; set; }
        public string CardType { get; set; }
        public string CustomData { get; set; }
    }

    public class IikoCardPayment : Payment
    {
        public PaymentAdditionalData PaymentAdditionalData { get; set; }
    }

    public class ExternalPayment : Payment
    {
        public PaymentAdditionalData PaymentAdditionalData { get; set; }
    }

    public abstract class TipsPayment : Payment
    {
        public Guid TipsTypeId { get; set; }
    }

    public class CashTipsPayment : TipsPayment
    {
    }

    public class CardTipsPayment : TipsPayment
    {
        public string Number { get; set; }
        public string CardType { get; set; }
        public string CustomData { get; set; }
    }

    public class DiscountCard
    {
        public string Track { get; set; }
    }

    public class DiscountsInfo
    {
        public DiscountCard Card { get; set; }
        public Discount[] Discounts { get; set; }
    }

    [JsonConverter(typeof(SubtypeConverter))]
    public abstract class Discount
    {
        public string Type => GetType().Name;
    }

    public class RmsDiscount : Discount
    {
        public Guid DiscountTypeId { get; set; }
        public decimal Sum { get; set; }
        public Guid[] SelectivePositions { get; set; }
    }

    public class IikoCardDiscountItem
    {
        public Guid PositionId { get; set; }
        public decimal Sum { get; set; }
        public decimal Amount { get; set; }
    }

    public class IikoCardDiscount : Discount
    {
        public Guid ProgramId { get; set; }
        public string ProgramName { get; set; }
        public IikoCardDiscountItem[] DiscountItems { get; set; }
    }

    public class IikoCard5Info
    {
        public string Coupon { get; set; }
        public List<Guid> ApplicableManualConditions { get; set; }
    }

    public class ExternalData
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public bool IsPublic { get; set; }
    }
}
