// Stand-in for the Front's other plug-ins: one-line actions that register and call external operations.
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FrontHost
{
    internal static partial class Program
    {
        private const string PluginsHelp = "plugin-op <module id> <service>/<operation>; plugin-calls; call-op <caller module id> <service>/<operation> <json request>; " +
                                           "plugin-set-data <module id> <order number> <key>=<value>...; plugin-delete-data <module id> <order number> <key>...";

        // Carries out another plug-in's action; false if the line is not one.
        private static bool PluginsCommand(Front front, string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
            var ops = (OperationService)front.Operations;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "plugin-op" when words.Length == 3 && words[2].Contains('/'):
                        var name = words[2].Split(new[] { '/' }, 2);
                        front.RegisterPluginOperation(int.Parse(words[1]), name[0], name[1]);
                        Console.WriteLine($"Module {words[1]} registered {words[2]}.");
                        return true;
                    case "plugin-calls":
                        foreach (var call in front.ExternalCalls)
                            Console.WriteLine(call);
                        return true;
                    case "call-op" when words.Length == 4 && words[2].Contains('/'):
                        var operation = words[2].Split(new[] { '/' }, 2);
                        var response = front.CallPluginOperation<JToken, object>(int.Parse(words[1]), operation[0], operation[1], JToken.Parse(words[3]));
                        Console.WriteLine($"{words[2]} answered: {JsonConvert.SerializeObject(response)}");
                        return true;
                    // Another plug-in keeps its data in an order and tells the transport plug-in which keys it changed.
                    case "plugin-set-data" when words.Length == 4:
                    case "plugin-delete-data" when words.Length == 4:
                        var order = OrderByNumber(ops, words[2]);
                        var pairs = words[3].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split(new[] { '=' }, 2)).ToArray();
                        var session = ops.CreateEditSession();
                        foreach (var pair in pairs)
                            if (words[0] == "plugin-set-data")
                                session.AddOrderExternalData(pair[0], new ExternalDataItem(pair[1], true), order);
                            else
                                session.DeleteOrderExternalData(pair[0], order);
                        ops.SubmitChanges(session, ops.GetDefaultCredentials());
                        var notified = front.CallPluginOperation<(Guid, string[]), bool>(int.Parse(words[1]), "CloudApiService",
                            words[0] == "plugin-set-data" ? "OrderExternalDataUpdated" : "OrderExternalDataDeleted", (order.Id, pairs.Select(pair => pair[0]).ToArray()));
                        Console.WriteLine($"Order {order.Number}: external data {words[3]} {(words[0] == "plugin-set-data" ? "set" : "deleted")}, transport plug-in answered {notified}.");
                        return true;
                    case "plugin-op":
                    case "call-op":
                        Console.WriteLine(PluginsHelp);
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"{words[0]} failed: {e.GetType().Name}: {e.Message}");
                return true;
            }
        }
    }
}
