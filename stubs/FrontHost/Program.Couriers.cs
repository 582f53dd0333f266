// Stand-in for the Front's delivery screens: a user sends a delivery with a courier and looks a delivery over.
using System;
using System.Linq;
using FrontHost.Entities;

namespace FrontHost
{
    internal static partial class Program
    {
        private const string CourierHelp = "delivery-send <number> <courier name>; delivery-show <number>";

        // Carries out a courier or delivery view command; false if the line is not one.
        private static bool CourierCommand(Front front, string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
            var ops = (OperationService)front.Operations;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "delivery-send" when words.Length == 3:
                        var courier = ops.Data.Users.FirstOrDefault(u => u.Name.StartsWith(words[2], StringComparison.OrdinalIgnoreCase)) ??
                                      throw new ArgumentException($"No user {words[2]}.");
                        var credentials = ops.GetDefaultCredentials();
                        var session = ops.CreateEditSession();
                        session.ChangeDeliveryCourier(true, DeliveryByNumber(ops, words[1]), courier);
                        ops.SubmitChanges(session, credentials);
                        ops.PrepareDeliveryForSending(DeliveryByNumber(ops, words[1]), credentials, false);
                        ops.SendDelivery(DeliveryByNumber(ops, words[1]), credentials);
                        Console.WriteLine($"Delivery {words[1]}: {DeliveryByNumber(ops, words[1]).DeliveryStatus} with {courier.Name}.");
                        return true;
                    case "delivery-show" when words.Length == 2:
                        var d = DeliveryByNumber(ops, words[1]);
                        Console.WriteLine($"Delivery {d.Number} {d.Id} {d.DeliveryStatus} ({d.Status}), courier {d.Courier?.Name}, guests {d.EstimatedGuestsCount}, " +
                                          $"comment '{d.Comment}', problem {d.HasProblem} '{d.ProblemComment}', sum {d.ResultSum}");
                        foreach (var item in d.Items.OfType<CookingItem>())
                            Console.WriteLine($"  item {item.Id} {(item as ProductItem)?.Product.Name ?? (item as CompoundItem)?.PrimaryComponent.Product.Name} x{item.Amount}" +
                                              (item.Deleted ? " deleted" : "") + (item.PrintTime != null ? " printed" : ""));
                        foreach (var combo in d.Combos)
                            Console.WriteLine($"  combo {combo.Id} {combo.Name} x{combo.Amount}");
                        foreach (var payment in d.Payments)
                            Console.WriteLine($"  payment {payment.Type.Name} {payment.Sum} {payment.Status}{(payment.IsPrepay ? " prepay" : "")}");
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Console.WriteLine($"'{line}' failed: {e.Message} Courier commands: {CourierHelp}");
                return true;
            }
        }
    }
}
