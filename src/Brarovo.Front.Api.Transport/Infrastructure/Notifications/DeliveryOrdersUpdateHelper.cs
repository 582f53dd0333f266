/*
 * Returns the delivery order entities that changed since a start revision. It keeps orders that
 * are not deleted and deleted ones whose delivery status is Cancelled, and can also keep only
 * orders that have an external id.
 */
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.TableOrders;
using System.Linq;

namespace Brarovo.Front.Api.Transport.Infrastructure.Notifications
{
    public static class DeliveryOrdersUpdateHelper
    {
        public static IDeliveryOrder[] GetChangedDeliveryOrders(long startRevision, bool skipExternalOrders)
        {
            var result = PluginContext.Operations.GetChangedDeliveryOrders((int) startRevision);

            var orders = result.Entities;

            // Entries with a null entity are dropped. For example, an order that is Deleted with
            // delivery status Cancelled is kept, but a Deleted order with any other delivery
            // status is dropped.
            var filteredOrders = orders
                    .Where(x => x.Entity != null
                                && (x.Entity.Status != OrderStatus.Deleted
                                    || x.Entity.DeliveryStatus == Data.Brd.DeliveryStatus.Cancelled));

            if (skipExternalOrders)
            {
                // When the flag is set, every order for which TryGetExternalId returns no value is
                // also removed.
                filteredOrders = filteredOrders.Where(x => OrderExternalIdHelper.TryGetExternalId(x.Entity).HasValue);
            }

            return filteredOrders
                    .Select(x => x.Entity)
                    .ToArray();
        }
    }
}
