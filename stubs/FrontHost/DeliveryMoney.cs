// Stand-in for the Front's printers (what it was asked to print) and for the storno of a closed delivery.
using System;
using System.Collections.Generic;
using System.Linq;
using FrontHost.Entities;

namespace FrontHost
{
    public sealed class PrintedDocument
    {
        public string Kind { get; set; }
        public Guid OrderId { get; set; }
        public int Number { get; set; }
        public string Text { get; set; }
        public override string ToString() => $"{Kind} of order {Number} ({OrderId}): {Text}";
    }

    public sealed partial class Front
    {
        public IReadOnlyList<PrintedDocument> Printed { get { lock (OperationService.Sync) return operations.Printed.ToArray(); } }
    }

    internal sealed partial class OperationService
    {
        internal readonly List<PrintedDocument> Printed = new List<PrintedDocument>();

        // Records a printed document: the order's live items chosen, and for a bill its sum and payments.
        private void Print(string kind, Guid orderId, Func<CookingItem, bool> which)
        {
            PrintedDocument document;
            lock (Sync)
            {
                var order = (Order)GetOrderById(orderId);
                var lines = order.ItemList.Where(i => !i.Deleted && which(i))
                    .Select(i => $"{(i as ProductItem)?.Product.Name ?? (i as CompoundItem)?.PrimaryComponent?.Product.Name} x{i.Amount} {i.Positions.Sum(p => p.Cost)}").ToList();
                if (kind == "Bill")
                    lines.Add($"total {order.ResultSum}, paid {order.PaymentList.Sum(p => p.Sum)}");
                document = new PrintedDocument { Kind = kind, OrderId = order.Id, Number = order.Number, Text = string.Join("; ", lines) };
                Printed.Add(document);
            }
            log.Info($"Printed {document}.");
        }

        // The delivery part of a storno copy: the same delivery (DeliveryId, client, address, status, courier...) under the new order.
        private static DeliveryOrder StornoCopy(DeliveryOrder source)
        {
            var copy = new DeliveryOrder();
            foreach (var property in typeof(DeliveryOrder).GetProperties().Where(p => p.DeclaringType == typeof(DeliveryOrder) && p.CanWrite))
                property.SetValue(copy, property.GetValue(source));
            return copy;
        }
    }
}
