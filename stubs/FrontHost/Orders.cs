// Stand-in for the Front's live entities: orders, deliveries, their items, payments, discounts, clients, reserves and journal events.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.JournalEvents;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors.Stubs;

namespace FrontHost.Entities
{
    // Entities are changed only inside OperationService.Sync; readers get copies of their lists.
    internal static class Snapshot
    {
        public static T[] Of<T>(IEnumerable<T> items)
        {
            lock (FrontHost.OperationService.Sync)
                return items.ToArray();
        }
    }

    public class Order : Entity, IOrder, INewOrderStub
    {
        public int Revision { get; set; }
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public IOrderType OrderType { get; set; }
        public string OriginName { get; set; }
        public string TabName { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime? BillTime { get; set; }
        public DateTime? CloseTime { get; set; }
        public int EstimatedGuestsCount { get; set; }
        public bool IsBanquetOrder { get; set; }
        public IUser Waiter { get; set; }
        public IPriceCategory PriceCategory { get; set; }
        public decimal ResultSum { get; private set; }
        public decimal FullSum { get; private set; }
        public decimal ProcessedPaymentsSum => Snapshot.Of(PaymentList).Where(p => p.Status == PaymentStatus.Processed).Sum(p => p.Sum);
        public Guid? StornedOrderId { get; set; }
        public string ExternalNumber { get; set; }
        public DateTime? PricingTime { get; set; }
        public ChequeAdditionalInfo ChequeAdditionalInfo { get; set; }
        public bool HasFixedIikoCardDiscounts { get; set; }
        public CardInfo IikoCard51Info { get; } = new CardInfo();
        internal readonly List<Guid> CustomerIdList = new List<Guid>();
        internal readonly List<ITable> TableList = new List<ITable>();
        internal readonly List<Guest> GuestList = new List<Guest>();
        internal readonly List<CookingItem> ItemList = new List<CookingItem>();
        internal readonly List<Combo> ComboList = new List<Combo>();
        internal readonly List<PaymentItem> PaymentList = new List<PaymentItem>();
        internal readonly List<PaymentItem> DonationList = new List<PaymentItem>();
        internal readonly List<DiscountItem> DiscountList = new List<DiscountItem>();
        internal readonly Dictionary<string, ExternalDataItem> ExternalData = new Dictionary<string, ExternalDataItem>();
        private List<AppliedDiscount> applied = new List<AppliedDiscount>();

        public IReadOnlyList<Guid> CustomerIds => Snapshot.Of(CustomerIdList);
        public IReadOnlyList<ITable> Tables => Snapshot.Of(TableList);
        public IReadOnlyList<IOrderGuestItem> Guests => Snapshot.Of(GuestList);
        public IReadOnlyList<IOrderRootItem> Items => Snapshot.Of(ItemList);
        public IReadOnlyList<IOrderCombo> Combos => Snapshot.Of(ComboList);
        public IReadOnlyList<IPaymentItem> Payments => Snapshot.Of(PaymentList);
        public IReadOnlyList<IPaymentItem> Donations => Snapshot.Of(DonationList);
        public IReadOnlyList<IDiscountItem> Discounts => Snapshot.Of(DiscountList);
        public IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts => Snapshot.Of(applied);
        IIikoCard51OrderInfo IOrder.IikoCard51Info => IikoCard51Info;

        internal IEnumerable<Position> Positions => ItemList.Where(i => !i.Deleted).SelectMany(i => i.Positions);

        // Prices every position, then the discounts in the order they were added, spreading each over its positions by cost.
        internal void Recalculate()
        {
            var positions = Positions.ToList();
            var discountByPosition = new Dictionary<Guid, decimal>();
            applied = new List<AppliedDiscount>();
            // A combo costs its price: the difference from its items' own cost is spread over the items.
            var comboDifference = 0m;
            foreach (var combo in ComboList)
            {
                var items = positions.Where(p => combo.Items.ContainsValue(p.Id)).ToList();
                var difference = items.Sum(p => p.Cost) - combo.Price * combo.Amount;
                comboDifference += difference;
                foreach (var sum in Spread(difference, items))
                    discountByPosition[sum.Key] = (discountByPosition.TryGetValue(sum.Key, out var s) ? s : 0m) + sum.Value;
            }
            foreach (var discount in DiscountList)
            {
                var basis = discount.Positions == null ? positions : positions.Where(p => discount.Positions.Contains(p.Id)).ToList();
                var sums = discount.PositionSums != null
                    ? discount.PositionSums.Where(s => positions.Any(p => p.Id == s.Key)).ToDictionary(s => s.Key, s => s.Value)
                    : Spread(discount.FlexibleSum ?? Math.Round(basis.Sum(p => p.Cost) * discount.Percent / 100m, 2), basis);
                foreach (var sum in sums)
                    discountByPosition[sum.Key] = (discountByPosition.TryGetValue(sum.Key, out var s) ? s : 0m) + sum.Value;
                applied.Add(new AppliedDiscount { Discount = discount, DiscountSum = sums.Values.Sum(), DiscountSumByOrderItemId = sums });
            }
            foreach (var position in positions)
                position.SetResultSum(position.Cost - (discountByPosition.TryGetValue(position.Id, out var d) ? d : 0m));
            FullSum = positions.Sum(p => p.Cost);
            ResultSum = Math.Max(0m, FullSum - comboDifference - applied.Sum(a => a.DiscountSum));
        }

        private static Dictionary<Guid, decimal> Spread(decimal sum, List<Position> basis)
        {
            var total = basis.Sum(p => p.Cost);
            var result = new Dictionary<Guid, decimal>();
            if (total == 0m || sum == 0m)
                return result;
            var left = Math.Min(sum, total);
            for (var i = 0; i < basis.Count; i++)
            {
                var share = i == basis.Count - 1 ? left : Math.Round(Math.Min(sum, total) * basis[i].Cost / total, 2);
                result[basis[i].Id] = share;
                left -= share;
            }
            return result;
        }

        internal CookingItem FindItem(Guid id) => ItemList.FirstOrDefault(i => i.Id == id);
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder, INewDeliveryOrderStub
    {
        public Guid DeliveryId { get; set; }
        public Guid? SourceId { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public Client Client { get; set; }
        public string ClientName { get; set; }
        public string Phone { get; set; }
        public string PhoneExtension { get; set; }
        public string Email { get; set; }
        public Address Address { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string Zone { get; set; }
        public string Comment { get; set; }
        public bool IsAsap { get; set; }
        public bool SplitBetweenPersons { get; set; }
        public bool FixedRestrictions { get; set; }
        public int? IndexInCourierRoute { get; set; }
        public TimeSpan? Duration { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
        public DateTime? ConfirmTime { get; set; }
        public DateTime? PrintTime { get; set; }
        public DateTime? CookingFinishTime { get; set; }
        public DateTime? PackedTime { get; set; }
        public DateTime? SendTime { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
        public DateTime? DeliveryCloseTime { get; set; }
        public DateTime? CancelTime { get; set; }
        public DateTime? PredictedCookingCompleteTime { get; set; }
        public DateTime? PredictedDeliveryTime { get; set; }
        public IDeliveryCancelCause CancelCause { get; set; }
        public string CancelComment { get; set; }
        public IUser Courier { get; set; }
        public bool IsCourierSelectedManually { get; set; }
        public IUser DeliveryOperator { get; set; }
        public IUser CreatedBy { get; set; }
        public IMarketingSource MarketingSource { get; set; }
        public bool HasProblem { get; set; }
        public string ProblemComment { get; set; }
        public object ExternalCourierServiceData { get; set; }
        public Guid? MovedFromDeliveryId { get; set; }
        public Guid? MovedToDeliveryId { get; set; }
        public Guid? MovedFromTerminalGroupId { get; set; }
        public Guid? MovedToTerminalGroupId { get; set; }
        IClient IDeliveryOrder.Client => Client;
        IAddress IDeliveryOrder.Address => Address;
    }

    // A priced position of an order: a product item, a compound component or a modifier.
    internal sealed class Position
    {
        public Guid Id;
        public decimal Cost;
        public Action<decimal> SetResultSum;
    }

    public sealed class Guest : Named, IOrderGuestItem, INewOrderGuestItemStub { }
    public sealed class ItemComment : IOrderItemComment { public string Comment { get; set; } public bool Deleted { get; set; } }
    public sealed class DeletionMethod : IDeletionMethod { public Guid Id { get; set; } public string Comment { get; set; } public IRemovalType RemovalType { get; set; } }
    public sealed class Coupon : IIikoCard51Coupon { public string Number { get; set; } }

    public sealed class CardInfo : IIikoCard51OrderInfo
    {
        public Coupon Coupon { get; set; }
        public List<Guid> AppliedManualConditions { get; set; } = new List<Guid>();
        IIikoCard51Coupon IIikoCard51OrderInfo.Coupon => Coupon;
        IReadOnlyList<Guid> IIikoCard51OrderInfo.AppliedManualConditions => Snapshot.Of(AppliedManualConditions);
    }

    public abstract class CookingItem : Entity, IOrderCookingItem, INewOrderCookingItemStub
    {
        public OrderItemStatus Status { get; set; }
        public decimal Amount { get; set; } = 1m;
        public IProductSize Size { get; set; }
        public ItemComment Comment { get; set; }
        public TimeSpan? CookingTime { get; set; }
        public bool Deleted { get; set; }
        public DeletionMethod DeletionMethod { get; set; }
        public DateTime? PrintTime { get; set; }
        public OrderItemCourse Course { get; set; }
        internal Guest Guest;
        IOrderItemComment IOrderCookingItem.Comment => Comment;
        IDeletionMethod IOrderRootItem.DeletionMethod => DeletionMethod;
        internal abstract IEnumerable<Position> Positions { get; }
        internal abstract CookingItem CopyWithAmount(decimal amount);
    }

    public sealed class ProductItem : CookingItem, IOrderProductItem, INewOrderProductItemStub
    {
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Price * Amount;
        public bool IsPricePredefined { get; set; }
        public decimal ResultSum { get; set; }
        public double TaxPercent { get; set; }
        internal readonly List<ModifierItem> Modifiers = new List<ModifierItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Snapshot.Of(Modifiers);
        public IReadOnlyList<IReadOnlyList<OrderItemIdentifierCode>> Codes => Array.Empty<IReadOnlyList<OrderItemIdentifierCode>>();

        internal override IEnumerable<Position> Positions =>
            new[] { new Position { Id = Id, Cost = Cost, SetResultSum = s => ResultSum = s } }.Concat(Modifiers.Where(m => !m.Deleted).Select(m => m.Position));

        internal override CookingItem CopyWithAmount(decimal amount)
        {
            var copy = new ProductItem { Id = Guid.NewGuid(), Product = Product, Price = Price, IsPricePredefined = IsPricePredefined, Amount = amount, Size = Size,
                Status = Status, Course = Course, Guest = Guest, PrintTime = PrintTime, Comment = Comment };
            copy.Modifiers.AddRange(Modifiers.Select(m => m.CopyFor(() => copy.Amount)));
            return copy;
        }
    }

    public sealed class CompoundItem : CookingItem, IOrderCompoundItem, INewOrderCompoundItemStub
    {
        public ICompoundItemTemplate Template { get; set; }
        public CompoundComponent PrimaryComponent { get; set; }
        public CompoundComponent SecondaryComponent { get; set; }
        internal readonly List<ModifierItem> CommonModifiers = new List<ModifierItem>();
        IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
        IOrderCompoundItemComponent IOrderCompoundItem.SecondaryComponent => SecondaryComponent;
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItem.CommonModifiers => Snapshot.Of(CommonModifiers);

        internal override IEnumerable<Position> Positions => new[] { PrimaryComponent, SecondaryComponent }.Where(c => c != null).SelectMany(c => c.Positions)
            .Concat(CommonModifiers.Where(m => !m.Deleted).Select(m => m.Position));

        internal override CookingItem CopyWithAmount(decimal amount)
        {
            var copy = new CompoundItem { Id = Guid.NewGuid(), Template = Template, Amount = amount, Size = Size, Status = Status, Course = Course, Guest = Guest,
                PrintTime = PrintTime, Comment = Comment };
            copy.PrimaryComponent = PrimaryComponent?.CopyFor(copy);
            copy.SecondaryComponent = SecondaryComponent?.CopyFor(copy);
            copy.CommonModifiers.AddRange(CommonModifiers.Select(m => m.CopyFor(() => copy.Amount)));
            return copy;
        }
    }

    public sealed class CompoundComponent : Entity, IOrderCompoundItemComponent, INewOrderCompoundItemComponentStub
    {
        internal CompoundItem Parent;
        internal readonly List<ModifierItem> Modifiers = new List<ModifierItem>();
        public IProduct Product { get; set; }
        public decimal Price { get; set; }
        // Each half of a two-component item costs half of its price.
        public decimal Cost => Price * Parent.Amount * (Parent.SecondaryComponent == null ? 1m : 0.5m);
        public bool IsPricePredefined { get; set; }
        public decimal ResultSum { get; set; }
        public double TaxPercent { get; set; }
        IReadOnlyList<IOrderModifierItem> IOrderCompoundItemComponent.Modifiers => Snapshot.Of(Modifiers);

        internal IEnumerable<Position> Positions =>
            new[] { new Position { Id = Id, Cost = Cost, SetResultSum = s => ResultSum = s } }.Concat(Modifiers.Where(m => !m.Deleted).Select(m => m.Position));

        internal CompoundComponent CopyFor(CompoundItem parent)
        {
            var copy = new CompoundComponent { Id = Guid.NewGuid(), Parent = parent, Product = Product, Price = Price, IsPricePredefined = IsPricePredefined, TaxPercent = TaxPercent };
            copy.Modifiers.AddRange(Modifiers.Select(m => m.CopyFor(() => parent.Amount)));
            return copy;
        }
    }

    public sealed class ModifierItem : Entity, IOrderModifierItem, INewOrderModifierItemStub
    {
        internal Func<decimal> ParentAmount;
        public IProduct Product { get; set; }
        public IProductGroup ProductGroup { get; set; }
        public decimal Amount { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        public decimal Price { get; set; }
        public decimal Cost => Price * Amount * (AmountIndependentOfParentAmount ? 1m : ParentAmount());
        // The Front shows a modifier's amount for all of its parent's amount (it is edited per one parent).
        decimal IOrderModifierItem.Amount => Amount * (AmountIndependentOfParentAmount ? 1m : ParentAmount());
        public bool IsPricePredefined { get; set; }
        public decimal ResultSum { get; set; }
        public double TaxPercent { get; set; }
        public bool Deleted { get; set; }
        public DeletionMethod DeletionMethod { get; set; }
        IDeletionMethod IOrderModifierItem.DeletionMethod => DeletionMethod;
        public IReadOnlyList<IReadOnlyList<OrderItemIdentifierCode>> Codes => Array.Empty<IReadOnlyList<OrderItemIdentifierCode>>();
        internal Position Position => new Position { Id = Id, Cost = Cost, SetResultSum = s => ResultSum = s };

        internal ModifierItem CopyFor(Func<decimal> parentAmount) => new ModifierItem { Id = Guid.NewGuid(), ParentAmount = parentAmount, Product = Product, ProductGroup = ProductGroup,
            Amount = Amount, AmountIndependentOfParentAmount = AmountIndependentOfParentAmount, Price = Price, IsPricePredefined = IsPricePredefined };
    }

    public sealed class Combo : Named, IOrderCombo
    {
        public int Amount { get; set; }
        public decimal Price { get; set; }
        public Guid SourceActionId { get; set; }
        public Guid? ProgramId { get; set; }
        public IProductSize Size { get; set; }
        internal readonly Dictionary<ComboGroupIdAndName, Guid> Items = new Dictionary<ComboGroupIdAndName, Guid>();
        public Dictionary<ComboGroupIdAndName, Guid> OrderRootItemsByGroups => new Dictionary<ComboGroupIdAndName, Guid>(Items);
    }

    public sealed class PaymentItem : Entity, IPaymentItem, INewPaymentItemStub
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; }
        public bool IsPreliminary { get; set; }
        public bool IsPrepay { get; set; }
        public bool IsExternal { get; set; }
        public bool IsProcessedExternally { get; set; }
        public bool IsFiscalizedExternally { get; set; }
        public IDonationType DonationType { get; set; }
        public IPaymentItemAdditionalData AdditionalData { get; set; }
    }

    public sealed class DiscountItem : IDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
        public bool IsSelectivelyApplied => Positions != null || PositionSums != null;
        public string CardNumber { get; set; }
        internal decimal Percent => (DiscountType as DiscountType)?.Percent ?? 0m;
        internal decimal? FlexibleSum;
        internal HashSet<Guid> Positions;
        internal Dictionary<Guid, decimal> PositionSums;
    }

    public sealed class AppliedDiscount : IAppliedDiscountItem
    {
        public IDiscountItem Discount { get; set; }
        public decimal DiscountSum { get; set; }
        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; }
    }

    public sealed class Phone : IPhone { public string Value { get; set; } public bool IsMain { get; set; } }
    public sealed class Email : IEmail { public string Value { get; set; } public string Comment { get; set; } }

    public sealed class Address : IAddress
    {
        public IStreet Street { get; set; }
        public IRegion Region { get; set; }
        public string Index { get; set; }
        public string House { get; set; }
        public string Building { get; set; }
        public string Flat { get; set; }
        public string Entrance { get; set; }
        public string Floor { get; set; }
        public string Doorphone { get; set; }
        public string ExternalCartographyId { get; set; }
        public string AdditionalInfo { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
    }

    public sealed class Client : Named, IClient, INewClientStub
    {
        public int Revision { get; set; }
        public string Surname { get; set; }
        public string Nick { get; set; }
        public string Comment { get; set; }
        public string CardNumber { get; set; }
        public Gender Gender { get; set; }
        public DateTime? BirthDate { get; set; }
        public bool InBlacklist { get; set; }
        public string BlacklistReason { get; set; }
        public bool ReceivesOrderStatusNotifications { get; set; }
        public int? MainAddressIndex { get; set; }
        public DateTime DateCreated { get; set; }
        internal List<Phone> PhoneList = new List<Phone>();
        internal List<Email> EmailList = new List<Email>();
        internal List<Address> AddressList = new List<Address>();
        public IReadOnlyList<IPhone> Phones => Snapshot.Of(PhoneList);
        public IReadOnlyList<IEmail> Emails => Snapshot.Of(EmailList);
        public IReadOnlyList<IAddress> Addresses => Snapshot.Of(AddressList);
    }

    public sealed class Reserve : Entity, IReserve, INewReserveStub
    {
        public int Revision { get; set; }
        public Guid ExternalId { get; set; }
        public ReserveStatus Status { get; set; }
        public bool IsBanquet => Order != null;
        public Client Client { get; set; }
        public Order Order { get; set; }
        internal readonly List<ITable> TableList = new List<ITable>();
        public int GuestsCount { get; set; }
        public string Comment { get; set; }
        public DateTime EstimatedStartTime { get; set; }
        public DateTime GuestsComingTime { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromHours(2);
        public bool ShouldRemind { get; set; }
        public ReserveCancelReason? CancelReason { get; set; }
        public string ActivityType { get; set; }
        IClient IReserve.Client => Client;
        IOrder IReserve.Order => Order;
        public IReadOnlyList<ITable> Tables => Snapshot.Of(TableList);
    }

    public sealed class JournalEvent : INewJournalEventStub
    {
        public string Name { get; set; }
        public Severity Severity { get; set; }
        public string Text { get; set; }
        public DateTime Time { get; set; }
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
    }
}
