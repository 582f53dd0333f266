// Stand-in for the Front's delivery card: a user looks over the fields the cloud changes in a delivery.
using System;
using System.Linq;
using FrontHost.Entities;

namespace FrontHost
{
    internal static partial class Program
    {
        // Prints a delivery's fields; false if the line is not "delivery-fields <number>".
        private static bool DeliveryFieldsCommand(Front front, string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 2 || words[0].ToLowerInvariant() != "delivery-fields")
                return false;
            var d = ((OperationService)front.Operations).GetOrders(false, true).OfType<DeliveryOrder>().FirstOrDefault(o => o.Number.ToString() == words[1]);
            if (d == null)
            {
                Console.WriteLine($"No open delivery number {words[1]}.");
                return true;
            }
            var a = d.Address;
            Console.WriteLine($"Delivery {d.Number} {d.Id}: {d.DeliveryStatus} ({d.Status}), type {d.OrderType?.Name}, confirmed {d.ConfirmTime:s}, " +
                              $"expected {d.ExpectedDeliverTime:s}, delivered {d.ActualDeliverTime:s}, comment '{d.Comment}', problem {d.HasProblem} '{d.ProblemComment}'");
            Console.WriteLine($"  courier {d.Courier?.Name}, operator {d.DeliveryOperator?.Name}, ECS {d.ExternalCourierServiceData}, " +
                              $"address {(a == null ? "none" : $"{a.Street?.Name} {a.House}/{a.Building} flat {a.Flat}")} at {d.Latitude};{d.Longitude}");
            foreach (var data in d.ExternalData)
                Console.WriteLine($"  external data {data.Key}={data.Value.Value}{(data.Value.IsPublic ? " (public)" : "")}");
            return true;
        }
    }
}
