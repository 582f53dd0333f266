// Stand-in for the Front's hall screens: a user's one-line actions on table orders and reserves.
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using FrontHost.Entities;

namespace FrontHost
{
    internal static partial class Program
    {
        private const string TablesHelp = "orders; reserves; table-order <table numbers, e.g. 1,2> <product numbers, e.g. 101,201>; add-item <order number> <product number>; pay <order number>; " +
                                          "delete-order <order number>; reserve-guests <reserve id> <count>; delete-reserve <reserve id>";

        // Carries out a hall command; false if the line is not one.
        private static bool TablesCommand(Front front, string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var ops = (OperationService)front.Operations;
            var credentials = ops.GetDefaultCredentials();
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "orders":
                        foreach (var order in ops.GetOrders(true, false).Cast<Order>().OrderBy(o => o.Number))
                            Console.WriteLine($"Order {order.Number} {order.Id} {order.Status}{(order.IsBanquetOrder ? " banquet" : "")}, tables {string.Join(",", order.Tables.Select(t => t.Number))}, " +
                                              $"guests {order.EstimatedGuestsCount}, sum {order.ResultSum}, customers {string.Join(",", order.CustomerIds)}, items: " +
                                              string.Join("; ", order.Items.OfType<ProductItem>().Select(i => $"{i.Amount} x {i.Product.Name}{(i.Deleted ? " (deleted)" : "")}")) + ", external data: " +
                                              string.Join("; ", Snapshot.Of(order.ExternalData).Select(d => $"{d.Key}={d.Value.Value}")));
                        return true;
                    case "reserves":
                        foreach (var reserve in Snapshot.Of(ops.Reserves.Values))
                            Console.WriteLine($"{(reserve.IsBanquet ? $"Banquet (order {reserve.Order.Number})" : "Reserve")} {reserve.Id} {reserve.Status}{(reserve.CancelReason == null ? "" : $" ({reserve.CancelReason})")}, " +
                                              $"tables {string.Join(",", reserve.Tables.Select(t => t.Number))}, start {reserve.EstimatedStartTime:yyyy-MM-dd HH:mm}, guests {reserve.GuestsCount}, client {reserve.Client?.Name}");
                        return true;
                    case "table-order" when words.Length == 3:
                        var session = ops.CreateEditSession();
                        var stub = session.CreateOrder(words[1].Split(',').Select(n => ops.Data.Sections.SelectMany(s => s.Tables).First(t => t.Number == int.Parse(n))), null, false, null);
                        var guest = session.AddOrderGuest(null, stub);
                        foreach (var number in words[2].Split(','))
                            session.AddOrderProductItem(Guid.NewGuid(), 1m, ProductByNumber(ops, number), stub, guest, null, OrderItemCourse.First, null);
                        var created = ops.SubmitChanges(session, credentials).Get(stub);
                        Console.WriteLine($"Order {created.Number} {created.Id} opened, sum {created.ResultSum}.");
                        return true;
                    case "add-item" when words.Length == 3:
                        var changed = OrderByNumber(ops, words[1]);
                        var edit = ops.CreateEditSession();
                        edit.AddOrderProductItem(Guid.NewGuid(), 1m, ProductByNumber(ops, words[2]), changed, ((Order)changed).GuestList.FirstOrDefault(), null, OrderItemCourse.First, null);
                        ops.SubmitChanges(edit, credentials);
                        Console.WriteLine($"Order {changed.Number}: sum {ops.GetOrderById(changed.Id).ResultSum}.");
                        return true;
                    case "pay" when words.Length == 2:
                        var paid = OrderByNumber(ops, words[1]);
                        ops.PrintOrderItems(paid, paid.Items.OfType<IOrderCookingItem>(), credentials);
                        var cash = ops.CreateEditSession();
                        cash.AddExternalPaymentItem(paid.ResultSum, false, null, null, ops.Data.PaymentTypes.First(), paid, null, null);
                        ops.SubmitChanges(cash, credentials);
                        ops.PayOrder(paid, false, credentials, null);
                        Console.WriteLine($"Order {paid.Number} paid {paid.ResultSum} and closed.");
                        return true;
                    case "delete-order" when words.Length == 2:
                        ops.DeleteOrder(OrderByNumber(ops, words[1]), credentials);
                        Console.WriteLine($"Order {words[1]} deleted.");
                        return true;
                    case "reserve-guests" when words.Length == 3:
                        var guests = ops.CreateEditSession();
                        guests.ChangeReserveGuestsCount(int.Parse(words[2]), ops.GetReserveById(Guid.Parse(words[1])));
                        ops.SubmitChanges(guests, credentials);
                        Console.WriteLine($"Reserve {words[1]}: {words[2]} guests.");
                        return true;
                    case "delete-reserve" when words.Length == 2:
                        front.DeleteReserve(Guid.Parse(words[1]));
                        Console.WriteLine($"Reserve {words[1]} deleted.");
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Console.WriteLine($"'{line}' failed: {e.Message} Hall commands: {TablesHelp}");
                return true;
            }
        }

        private static Product ProductByNumber(OperationService ops, string number) =>
            ops.Data.Products.FirstOrDefault(p => p.Number == number) ?? throw new ArgumentException($"No product number {number}.");

        private static IOrder OrderByNumber(OperationService ops, string number) =>
            ops.GetOrders(false, false).FirstOrDefault(o => o.Number.ToString() == number) ?? throw new ArgumentException($"No open order number {number}.");
    }

    public sealed partial class Front
    {
        // A user deletes a reserve on the reserve screen.
        public void DeleteReserve(Guid reserveId)
        {
            var removed = operations.GetReserveById(reserveId);
            lock (OperationService.Sync)
                operations.Reserves.Remove(removed.Id);
            operations.Notifications.ReserveChanged.OnNext(new EntityChangedEventArgs<IReserve>(removed, EntityEventType.Removed));
        }
    }
}
