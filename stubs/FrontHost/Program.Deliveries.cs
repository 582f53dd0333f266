// Stand-in for the Front's delivery editor: a user's one-line changes of a delivery (comment, deletion).
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;

namespace FrontHost
{
    internal static partial class Program
    {
        private const string DeliveryEditHelp = "delivery-comment <number> <text>; delivery-delete <number>";

        // Carries out a delivery edit; false if the line is not one.
        private static bool DeliveryEditCommand(Front front, string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
            var ops = (OperationService)front.Operations;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "delivery-comment" when words.Length >= 2:
                        ops.ChangeDeliveryComment(words.Length > 2 ? words[2] : null, OpenDelivery(ops, words[1]), ops.GetDefaultCredentials());
                        Console.WriteLine($"Delivery {words[1]}: comment '{OpenDelivery(ops, words[1]).Comment}'.");
                        return true;
                    case "delivery-delete" when words.Length == 2:
                        ops.DeleteOrder(OpenDelivery(ops, words[1]), ops.GetDefaultCredentials());
                        Console.WriteLine($"Delivery {words[1]} deleted.");
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Console.WriteLine($"'{line}' failed: {e.Message} Delivery edits: {DeliveryEditHelp}");
                return true;
            }
        }

        private static IDeliveryOrder OpenDelivery(OperationService ops, string number) =>
            ops.GetOrders(false, true).OfType<IDeliveryOrder>().FirstOrDefault(o => o.Number.ToString() == number) ?? throw new ArgumentException($"No open delivery number {number}.");
    }
}
