// Stand-in for the Front's delivery screens and delivery settings: a user's one-line actions on deliveries and SMS templates.
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using FrontHost.Entities;

namespace FrontHost
{
    public sealed partial class Front
    {
        // A manager saves the delivery settings (e.g. the SMS templates): the Front raises DeliverySettingsChanged.
        public void ChangeDeliverySettings(Action<DeliverySettings> change)
        {
            lock (OperationService.Sync)
                change(operations.Data.DeliverySettings);
            operations.Notifications.DeliverySettingsChanged.OnNext(operations.Data.DeliverySettings);
        }
    }

    internal static partial class Program
    {
        private const string DeliveryHelp = "deliveries; delivery-confirm <number>; delivery-delivered <number>; " +
                                            "sms-template <event, e.g. ChangeToNewStatus> [razor text; none clears it]";

        // Carries out a delivery command; false if the line is not one.
        private static bool DeliverySmsCommand(Front front, string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var ops = (OperationService)front.Operations;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "deliveries":
                        foreach (var d in ops.GetOrders(true, true).OfType<DeliveryOrder>().OrderBy(o => o.Number))
                            Console.WriteLine($"Delivery {d.Number} {d.Id} {d.DeliveryStatus} ({d.Status}), phone {d.Phone}, client {d.Client?.Name}, sum {d.ResultSum}");
                        return true;
                    case "delivery-confirm" when words.Length == 2:
                        ops.ChangeDeliveryConfirmTime(DateTime.Now, DeliveryByNumber(ops, words[1]), ops.GetDefaultCredentials());
                        Console.WriteLine($"Delivery {words[1]}: {DeliveryByNumber(ops, words[1]).DeliveryStatus}.");
                        return true;
                    case "delivery-delivered" when words.Length == 2:
                        var session = ops.CreateEditSession();
                        session.SetDeliveryDelivered(DeliveryByNumber(ops, words[1]));
                        ops.SubmitChanges(session, ops.GetDefaultCredentials());
                        Console.WriteLine($"Delivery {words[1]}: {DeliveryByNumber(ops, words[1]).DeliveryStatus}.");
                        return true;
                    case "sms-template" when words.Length >= 2:
                        var property = typeof(DeliverySmsNotificationTemplates).GetProperty(words[1]) ?? throw new ArgumentException($"No SMS event {words[1]}.");
                        var text = line.Trim().Substring(words[0].Length).Trim().Substring(words[1].Length).Trim();
                        front.ChangeDeliverySettings(s => property.SetValue(s.SmsNotificationTemplates, text.Length == 0 ? null : text));
                        Console.WriteLine($"SMS template {words[1]}: {(text.Length == 0 ? "(none)" : text)}");
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Console.WriteLine($"'{line}' failed: {e.Message} Delivery commands: {DeliveryHelp}");
                return true;
            }
        }

        private static DeliveryOrder DeliveryByNumber(OperationService ops, string number) =>
            ops.GetOrders(true, true).OfType<DeliveryOrder>().FirstOrDefault(o => o.Number.ToString() == number) ?? throw new ArgumentException($"No delivery number {number}.");
    }
}
