/*
 * Gives external IDs to table orders. Inside one continuous operation it fetches orders, keeps
 * those the predicate accepts, and stores a fresh Guid on each one for which TryGetExternalId
 * returns null.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.Properties;

namespace Brarovo.Front.Api.Transport.TableOrders
{
    public static class InitTableOrderHelper
    {
        public static void InitTableOrders(Func<Data.Orders.IOrder, bool> orderPredicate, CommandContextLogger log, bool includeDeleted)
        {
            PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(operationService =>
            {
                var credentials = operationService.GetCredentials();
                // ToList fixes the set once, so the logged IDs are exactly the orders iterated
                // below.
                var orders = operationService.GetOrders(includeDeleted, true).Where(orderPredicate).ToList();
                log.Info($"Found orders id(s): {string.Join(",", orders.Select(order => order.Id))}.");

                foreach (var order in orders)
                {
                    var externalId = order.TryGetExternalId();

                    // Null also covers a stored value that is not a Guid, so such an order gets a
                    // new ID; for two matched orders where only one has an ID, exactly one new
                    // Guid is written.
                    if (externalId is null)
                    {
                        var newExternalId = Guid.NewGuid();
                        log.Info($"Initiating order {order.Id} with externalId: {newExternalId}.");
                        order.SetExternalId(operationService, newExternalId, credentials);
                    }
                    else
                    {
                        log.Info($"Order {order.Id} already has externalId.");
                    }
                }
            });
        }
    }
}
