/*
 * Extension methods that keep an order's external ID as a Guid string under one fixed key in the
 * order's external data. GetExternalId and TryGetExternalId read and parse that value through
 * PluginContext.Operations. The first throws and the second returns null when the value is empty
 * or not a Guid. SetExternalId writes the value through the operation service it is given.
 */
using System;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Properties;

namespace Brarovo.Front.Api.Transport.TableOrders
{
    public static class OrderExternalIdHelper
    {
        /// <summary>
        /// Shared by the read and write methods; changing it makes IDs already stored under the old
        /// key unreadable.
        /// </summary>
        private const string ExternalIdKey = "iikoTransport.ExternalId";

        public static Guid GetExternalId(this IOrder order)
        {
            if (order is null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var externalIdString = PluginContext.Operations.TryGetOrderExternalDataByKey(order, ExternalIdKey);

            if (string.IsNullOrEmpty(externalIdString))
            {
                throw new InvalidOperationException("CloudApi.ExternalId is required.");
            }

            if (!Guid.TryParse(externalIdString, out var externalId))
            {
                throw new InvalidOperationException("CloudApi.ExternalId must be Guid.");
            }
            
            return externalId;
        }

        /// <summary>
        /// Used where a missing ID is normal, as when deciding which orders to initialise or
        /// report.
        /// </summary>
        public static Guid? TryGetExternalId(this IOrder order)
        {
            if (order is null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var externalIdString = PluginContext.Operations.TryGetOrderExternalDataByKey(order, ExternalIdKey);

            if (string.IsNullOrEmpty(externalIdString))
            {
                return null;
            }

            if (!Guid.TryParse(externalIdString, out var externalId))
            {
                return null;
            }

            return externalId;
        }

        public static void SetExternalId(this IOrder order, IOperationService operationService, Guid externalId, ICredentials credentials)
        {
            if (order is null)
            {
                throw new ArgumentNullException(nameof(order));
            }
            if (credentials is null)
            {
                throw new ArgumentNullException(nameof(credentials));
            }

            // Guid.ToString gives the hyphenated 36-character form, which Guid.TryParse in the
            // readers accepts; the item is marked non-public.
            var value = new ExternalDataItem(externalId.ToString(), isPublic: false);
            operationService.AddOrderExternalData(ExternalIdKey, value, order, credentials);
        }
    }
}
