/*
 * Logs an order's result sum with two decimals, so 12.5 appears as 12.50. Discounts are logged as
 * JSON only when the list is non-null and non-empty.
 */
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using iikoTransport.Utils;

namespace Brarovo.Front.Api.Transport.Extensions
{
    public static class CommandContexLoggerExtensions
    {
        public static void LogSumAndDiscounts(this CommandContextLogger log, IDeliveryOrder order, string eventName)
        {
            log.Info($"ResultSum {eventName}: {order.ResultSum:F2}");
            if (order.Discounts != null && order.Discounts.Count > 0)
            {
                log.Info($"Discounts: {order.Discounts.ToJson()}");
            }
        }
    }
}
