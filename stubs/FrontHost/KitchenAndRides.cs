// Stand-in for the Front's kitchen, courier rides, stop list and personal sessions: kitchen orders of printed items, rides of deliveries, a user's one-line actions.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using FrontHost.Entities;

namespace FrontHost.Entities
{
    public sealed class Kitchen : Named, IKitchen { }

    public sealed partial class RestaurantData
    {
        public Kitchen Kitchen { get; set; }
    }

    public abstract class KitchenItem : Entity, IKitchenOrderItem
    {
        public IKitchen Kitchen { get; set; }
        public bool Deleted { get; set; }
        public TimeSpan? CookingTime { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        public DateTime? EstimatedCookingBeginTime { get; set; }
        public DateTime? Processing1BeginTime { get; set; }
        public DateTime? Processing2BeginTime { get; set; }
        public DateTime? Processing3BeginTime { get; set; }
        public DateTime? Processing4BeginTime { get; set; }
        public DateTime? ProcessingCompleteTime { get; set; }
        public DateTime? ServeTime { get; set; }
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
    }

    public sealed class KitchenModifier : KitchenItem, IKitchenOrderModifierItem
    {
        public Guid BaseOrderModifierId { get; set; }
        public bool AmountIndependentOfParentAmount { get; set; }
        public bool IsSeparate { get; set; }
    }

    public abstract class KitchenCookingItem : KitchenItem, IKitchenOrderCookingItem
    {
        public Guid BaseOrderItemId { get; set; }
        public IOrderItemComment Comment { get; set; }
        public IProductSize Size { get; set; }
        public OrderItemCourse Course { get; set; }
        public bool IsCookingStarted => ProcessingStatus != KitchenOrderItemProcessingStatus.NotStarted;
        public DateTime PrintTime { get; set; }
        public int ServeGroupNumber { get; set; }
    }

    public sealed class KitchenProductItem : KitchenCookingItem, IKitchenOrderProductItem
    {
        internal List<KitchenModifier> ModifierList = new List<KitchenModifier>();
        public IReadOnlyList<IKitchenOrderModifierItem> Modifiers => Snapshot.Of(ModifierList);
    }

    public sealed class KitchenComponent : Entity, IKitchenOrderCompoundItemComponent
    {
        internal List<KitchenModifier> ModifierList = new List<KitchenModifier>();
        public IProduct Product { get; set; }
        public decimal Amount { get; set; }
        public IReadOnlyList<IKitchenOrderModifierItem> Modifiers => Snapshot.Of(ModifierList);
    }

    public sealed class KitchenCompoundItem : KitchenCookingItem, IKitchenOrderCompoundItem
    {
        internal List<KitchenModifier> CommonModifierList = new List<KitchenModifier>();
        public ICompoundItemTemplate Template { get; set; }
        public KitchenComponent PrimaryComponent { get; set; }
        public KitchenComponent SecondaryComponent { get; set; }
        IKitchenOrderCompoundItemComponent IKitchenOrderCompoundItem.PrimaryComponent => PrimaryComponent;
        IKitchenOrderCompoundItemComponent IKitchenOrderCompoundItem.SecondaryComponent => SecondaryComponent;
        public IReadOnlyList<IKitchenOrderModifierItem> CommonModifiers => Snapshot.Of(CommonModifierList);
    }

    public sealed class KitchenOrder : Entity, IKitchenOrder
    {
        internal readonly List<KitchenCookingItem> ItemList = new List<KitchenCookingItem>();
        public int Revision { get; set; }
        public int Number { get; set; }
        public Guid BaseOrderId { get; set; }
        public ITable Table { get; set; }
        public IUser Waiter { get; set; }
        public IOrderType OrderType { get; set; }
        public bool IsTopCookingPriority { get; set; }
        public int CookingPriority { get; set; }
        public IReadOnlyList<IKitchenOrderCookingItem> Items => Snapshot.Of(ItemList);
    }
}

namespace FrontHost
{
    internal sealed partial class OperationService
    {
        internal readonly Dictionary<Guid, KitchenOrder> KitchenOrders = new Dictionary<Guid, KitchenOrder>();
        internal readonly Dictionary<Guid, (string name, string phone, string car)> RideCouriers = new Dictionary<Guid, (string, string, string)>();
        private int lastKitchenOrderNumber;

        // The kitchen cooks what is printed: an order's printed items make its kitchen order (an item deleted or changed later is so
        // there too); a deleted order takes its kitchen order away. A delivery sits at the first table, as the Front seats it. Inside Sync.
        internal void SyncKitchenOrder(Order order, List<Action> events)
        {
            KitchenOrders.TryGetValue(order.Id, out var kitchenOrder);
            if (order.Status == OrderStatus.Deleted)
            {
                if (KitchenOrders.Remove(order.Id))
                    events.Add(() => Notifications.KitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder, EntityEventType.Removed)));
                return;
            }
            var printed = order.ItemList.Where(i => i.PrintTime != null).ToList();
            if (printed.Count == 0 && kitchenOrder == null)
                return;
            var changed = kitchenOrder == null;
            kitchenOrder = kitchenOrder ?? (KitchenOrders[order.Id] = new KitchenOrder
            {
                Id = Guid.NewGuid(), Number = ++lastKitchenOrderNumber, BaseOrderId = order.Id, Waiter = order.Waiter, OrderType = order.OrderType,
                Table = order.TableList.FirstOrDefault() ?? Data.Sections.SelectMany(s => s.Tables).First()
            });
            foreach (var item in printed)
            {
                var kitchenItem = kitchenOrder.ItemList.FirstOrDefault(k => k.BaseOrderItemId == item.Id);
                if (kitchenItem == null)
                    kitchenOrder.ItemList.Add(ToKitchen(item));
                else if (kitchenItem.Deleted != item.Deleted || kitchenItem.Amount != item.Amount)
                    (kitchenItem.Deleted, kitchenItem.Amount) = (item.Deleted, item.Amount);
                else
                    continue;
                changed = true;
            }
            if (!changed)
                return;
            kitchenOrder.Revision = revision;
            var updated = kitchenOrder;
            events.Add(() => Notifications.KitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(updated, EntityEventType.Updated)));
        }

        private KitchenCookingItem ToKitchen(CookingItem item)
        {
            KitchenCookingItem kitchenItem;
            if (item is CompoundItem compound)
                kitchenItem = new KitchenCompoundItem
                {
                    Template = compound.Template, PrimaryComponent = ToKitchen(compound.PrimaryComponent), SecondaryComponent = ToKitchen(compound.SecondaryComponent),
                    CommonModifierList = compound.CommonModifiers.Select(ToKitchen).ToList()
                };
            else
                kitchenItem = new KitchenProductItem { Product = ((ProductItem)item).Product, ModifierList = ((ProductItem)item).Modifiers.Select(ToKitchen).ToList() };
            kitchenItem.Id = Guid.NewGuid();
            kitchenItem.BaseOrderItemId = item.Id;
            kitchenItem.Kitchen = Data.Kitchen;
            kitchenItem.Amount = item.Amount;
            kitchenItem.Deleted = item.Deleted;
            kitchenItem.Comment = item.Comment;
            kitchenItem.Size = item.Size;
            kitchenItem.Course = item.Course == OrderItemCourse.Undefined ? OrderItemCourse.Unspecified : item.Course; // the kitchen has no undefined course
            kitchenItem.CookingTime = item.CookingTime;
            kitchenItem.PrintTime = item.PrintTime.Value;
            return kitchenItem;
        }

        private KitchenComponent ToKitchen(CompoundComponent component) => component == null ? null : new KitchenComponent
            { Id = Guid.NewGuid(), Product = component.Product, Amount = component.Parent.Amount, ModifierList = component.Modifiers.Select(ToKitchen).ToList() };

        private KitchenModifier ToKitchen(ModifierItem modifier) => new KitchenModifier
        {
            Id = Guid.NewGuid(), Kitchen = Data.Kitchen, Product = modifier.Product, Amount = modifier.Amount, Deleted = modifier.Deleted,
            BaseOrderModifierId = modifier.Id, AmountIndependentOfParentAmount = modifier.AmountIndependentOfParentAmount
        };

        // The cook moves each live item of the order's kitchen order on: started, then complete, then served.
        internal KitchenOrder CookKitchenOrder(Guid baseOrderId)
        {
            KitchenOrder kitchenOrder;
            lock (Sync)
            {
                kitchenOrder = KitchenOrders.TryGetValue(baseOrderId, out var found) ? found : throw new EntityNotFoundException(baseOrderId, typeof(IKitchenOrder));
                var now = DateTime.Now;
                foreach (var item in kitchenOrder.ItemList.Where(i => !i.Deleted && i.ProcessingStatus != KitchenOrderItemProcessingStatus.Served))
                {
                    if (item.ProcessingStatus == KitchenOrderItemProcessingStatus.NotStarted)
                        (item.ProcessingStatus, item.Processing1BeginTime) = (KitchenOrderItemProcessingStatus.InProgressStage1, now);
                    else if (item.ProcessingStatus == KitchenOrderItemProcessingStatus.Complete)
                        (item.ProcessingStatus, item.ServeTime) = (KitchenOrderItemProcessingStatus.Served, now);
                    else
                        (item.ProcessingStatus, item.ProcessingCompleteTime) = (KitchenOrderItemProcessingStatus.Complete, now);
                }
                kitchenOrder.Revision = ++revision;
            }
            Notifications.KitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder, EntityEventType.Updated));
            return kitchenOrder;
        }

        // A ride is a part of its delivery: each change of the ride is a change of the delivery too, with the same revision.
        private Ride SaveRide(Func<Ride> find, Func<Ride, int, Ride> change, EntityEventType eventType)
        {
            Ride ride;
            DeliveryOrder order;
            lock (Sync)
            {
                ride = change(find(), ++revision);
                order = (DeliveryOrder)Orders[ride.OrderId];
                if (eventType == EntityEventType.Removed)
                    ridesByOrderId.Remove(ride.OrderId);
                else
                    ridesByOrderId[ride.OrderId] = ride;
                order.Revision = revision;
            }
            log.Info($"Ride {ride.Id} of delivery {order.Number} {(eventType == EntityEventType.Removed ? "removed" : $"{ride.Status}, ECS {ride.EcsId}, external id {ride.ExternalId}")}.");
            Notifications.DeliveryRideChanged.OnNext(new EntityChangedEventArgs<Ride>(ride, eventType));
            Notifications.DeliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(order, EntityEventType.Updated));
            Notifications.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
            return ride;
        }

        private void ChangeRide(Guid rideId, Func<Ride, int, Ride> change) => SaveRide(
            () => ridesByOrderId.Values.FirstOrDefault(r => r.Id == rideId) ?? throw new EntityNotFoundException(rideId, typeof(Ride)), change, EntityEventType.Updated);

        // An operator hands a delivery to an external courier service: the Front makes its ride.
        internal Ride CreateRide(Guid deliveryOrderId, string ecsId, Guid? rideId = null) => SaveRide(
            () => GetDeliveryOrderById(deliveryOrderId) != null && ridesByOrderId.ContainsKey(deliveryOrderId) ? throw new InvalidOperationException($"Delivery {deliveryOrderId} already has a ride.") : null,
            (_, rev) => new Ride(rideId ?? Guid.NewGuid(), rev, deliveryOrderId, ecsId ?? throw new ArgumentNullException(nameof(ecsId)), null, RideStatus.ReadyToInvitingCourier, null), EntityEventType.Updated);

        internal Ride RemoveRide(Guid deliveryOrderId) => SaveRide(
            () => TryGetRideByDeliveryOrderId(deliveryOrderId) ?? throw new EntityNotFoundException(deliveryOrderId, typeof(Ride)),
            (r, rev) => new Ride(r.Id, rev, r.OrderId, r.EcsId, r.ExternalId, r.Status, r.StatusDetails), EntityEventType.Removed);

        public void ChangeRideExternalCourier(Guid rideId, string courierName, string courierPhone, string carInfo, ICredentials credentials) =>
            ChangeRide(rideId, (r, rev) =>
            {
                RideCouriers[r.Id] = (courierName, courierPhone, carInfo);
                return new Ride(r.Id, rev, r.OrderId, r.EcsId, r.ExternalId, r.Status, r.StatusDetails);
            });
    }

    public sealed partial class Front
    {
        public IReadOnlyList<IKitchenOrder> KitchenOrders { get { lock (OperationService.Sync) return operations.KitchenOrders.Values.ToArray(); } }
        public IKitchenOrder CookKitchenOrder(Guid baseOrderId) => operations.CookKitchenOrder(baseOrderId);
        public Ride CreateRide(Guid deliveryOrderId, string ecsId, Guid? rideId = null) => operations.CreateRide(deliveryOrderId, ecsId, rideId);
        public Ride RemoveRide(Guid deliveryOrderId) => operations.RemoveRide(deliveryOrderId);
        public (string name, string phone, string car)? RideCourier(Guid rideId) { lock (OperationService.Sync) return operations.RideCouriers.TryGetValue(rideId, out var c) ? c : ((string, string, string)?)null; }
    }

    internal static partial class Program
    {
        private const string KitchenHelp = "stoplist; stop <product number> [remaining amount]; unstop <product number>; session open|close <user first name>; " +
                                           "print <order number>; cook <order number>; kitchen; ride <delivery number> <courier service> [ride id]; unride <delivery number>; rides";

        // Carries out a stop list, personal session, kitchen or ride command; false if the line is not one.
        private static bool KitchenAndRidesCommand(Front front, string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var ops = (OperationService)front.Operations;
            var credentials = ops.GetDefaultCredentials();
            IOrder AnyOrder(string number) => ops.GetOrders(false, true).FirstOrDefault(o => o.Number.ToString() == number) ?? throw new ArgumentException($"No open order number {number}.");
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "stoplist":
                        foreach (var stop in ops.GetStopListProductsRemainingAmounts())
                            Console.WriteLine($"{stop.Key.Product.Name}{(stop.Key.ProductSize == null ? "" : $" {stop.Key.ProductSize.Name}")}: {stop.Value.amount} left since {stop.Value.date:HH:mm:ss}");
                        return true;
                    case "stop" when words.Length == 2 || words.Length == 3:
                        var remaining = words.Length == 3 ? decimal.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture) : 0m;
                        if (remaining == 0m)
                            ops.AddProductToStopList(ProductByNumber(ops, words[1]), null, credentials);
                        else
                            ops.SetStopListProductRemainingAmount(ProductByNumber(ops, words[1]), null, remaining, credentials);
                        return true;
                    case "unstop" when words.Length == 2:
                        ops.RemoveProductFromStopList(ProductByNumber(ops, words[1]), null, credentials);
                        return true;
                    case "session" when words.Length == 3 && (words[1] == "open" || words[1] == "close"):
                        var user = ops.Data.Users.FirstOrDefault(u => u.Name.Split(' ')[0].Equals(words[2], StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"No user {words[2]}.");
                        var done = words[1] == "open" ? ops.OpenPersonalSession(credentials, null, user) : ops.ClosePersonalSession(credentials, user);
                        Console.WriteLine($"{user.Name}: session {(user.IsSessionOpen ? "open" : "closed")}{(done ? "" : " already")}.");
                        return true;
                    case "print" when words.Length == 2:
                        var order = AnyOrder(words[1]);
                        ops.PrintOrderItems(order, order.Items.OfType<IOrderCookingItem>().Where(i => !i.Deleted), credentials);
                        return true;
                    case "cook" when words.Length == 2:
                        var cooked = ops.CookKitchenOrder(AnyOrder(words[1]).Id);
                        Console.WriteLine($"Kitchen order {cooked.Number}: {string.Join(", ", cooked.ItemList.Select(i => $"{i.Product?.Name} {i.ProcessingStatus}"))}.");
                        return true;
                    case "kitchen":
                        foreach (var kitchenOrder in front.KitchenOrders.Cast<KitchenOrder>())
                            Console.WriteLine($"Kitchen order {kitchenOrder.Number} {kitchenOrder.Id} of order {ops.GetOrderById(kitchenOrder.BaseOrderId).Number}, table {kitchenOrder.Table.Number}: " +
                                              string.Join(", ", kitchenOrder.ItemList.Select(i => $"{i.Amount} x {i.Product?.Name} {i.ProcessingStatus}{(i.Deleted ? " (deleted)" : "")}")));
                        return true;
                    case "ride" when words.Length == 3 || words.Length == 4:
                        var ride = ops.CreateRide(AnyOrder(words[1]).Id, words[2], words.Length == 4 ? Guid.Parse(words[3]) : (Guid?)null);
                        Console.WriteLine($"Ride {ride.Id} of delivery {words[1]}: {ride.Status}.");
                        return true;
                    case "unride" when words.Length == 2:
                        ops.RemoveRide(AnyOrder(words[1]).Id);
                        return true;
                    case "rides":
                        foreach (var delivery in ops.GetOrders(true, true).OfType<IDeliveryOrder>())
                            if (ops.TryGetRideByDeliveryOrderId(delivery.Id) is Ride r)
                                Console.WriteLine($"Ride {r.Id} of delivery {delivery.Number}: {r.Status} {r.StatusDetails}, ECS {r.EcsId}, external id {r.ExternalId}, revision {r.Revision}" +
                                                  (front.RideCourier(r.Id) is var c && c != null ? $", courier {c.Value.name} {c.Value.phone} {c.Value.car}" : ""));
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Console.WriteLine($"'{line}' failed: {e.Message} Kitchen, ride, stop list and session commands: {KitchenHelp}");
                return true;
            }
        }
    }
}
