/*
 * Resolves ids from incoming requests into cash-server entities through PluginContext.Operations,
 * and turns a failed lookup into an exception so callers are not handed null for a required
 * entity. Most lookups throw EntityNotFoundException with the entity type, the id and an
 * ErrorCode, which the request processors catch and report as a not-found error. Optional size and
 * group ids yield null when absent. GetWriteoffOptions derives how a removal type's write-off is
 * booked from its flags and an optional user.
 */
#region

using System;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Transport.Exceptions;

#endregion

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    internal static class CashServerEntityHelper
    {
        public static IMarketingSource GetMarketingSource(Guid marketingSourceId)
        {
            var marketingSource = PluginContext.Operations.TryGetMarketingSourceById(marketingSourceId);
            if (marketingSource != null)
            {
                return marketingSource;
            }

            throw new EntityNotFoundException(typeof(IMarketingSource), marketingSourceId, ErrorCode.MarketingSourceNotFound);
        }

        public static IOrderType GetOrderType(Guid orderTypeId)
        {
            var orderType = PluginContext.Operations.TryGetOrderTypeById(orderTypeId);
            if (orderType != null)
            {
                return orderType;
            }

            throw new EntityNotFoundException(typeof(IOrderType), orderTypeId, ErrorCode.OrderTypeNotFound);
        }

        public static IOrderType GetOrderType(OrderServiceTypes orderServiceType)
        {
            // Filtering keeps the matching types, and sorting IsDefaultForServiceType in
            // descending order puts true before false, so the default wins. With no default, the
            // first match in source order is kept, because OrderByDescending is a stable sort.
            // With no match at all the result is null, whereas the id-based overload throws.
            return PluginContext.Operations.GetOrderTypes()
                    .Where(x => x.OrderServiceType == orderServiceType)
                    .OrderByDescending(x => x.IsDefaultForServiceType).FirstOrDefault();
        }

        public static IPaymentType GetPaymentType(Guid paymentTypeId)
        {
            var paymentType = PluginContext.Operations.TryGetPaymentTypeById(paymentTypeId);
            if (paymentType != null)
            {
                return paymentType;
            }

            throw new EntityNotFoundException(typeof(IPaymentType), paymentTypeId, ErrorCode.PaymentTypeNotFound);
        }

        public static IDiscountType GetDiscountType(Guid discountTypeId)
        {
            var discountType = PluginContext.Operations.TryGetDiscountTypeById(discountTypeId);
            if (discountType != null)
            {
                return discountType;
            }

            throw new EntityNotFoundException(typeof(IDiscountType), discountTypeId, ErrorCode.DiscountCardNotFound);
        }

        public static IProduct GetProduct(Guid productId)
        {
            var product = PluginContext.Operations.TryGetProductById(productId);
            if (product != null)
            {
                return product;
            }

            throw new EntityNotFoundException(typeof(IProduct), productId, ErrorCode.ProductNotFound);
        }

        public static IProductSize GetProductSize(Guid? productSizeId)
        {
            // A missing size id is a valid case and returns null; only an id that is given but
            // unknown throws.
            if (!productSizeId.HasValue)
            {
                return null;
            }

            var productSize = PluginContext.Operations.TryGetProductSizeById(productSizeId.Value);
            if (productSize != null)
            {
                return productSize;
            }

            throw new EntityNotFoundException(typeof(IProductSize), productSizeId.Value,
                    ErrorCode.ProductSizeNotFound);
        }

        public static IProductGroup GetProductGroup(Guid? productGroupId)
        {
            // As with sizes, no group id means no group rather than an error.
            if (!productGroupId.HasValue)
            {
                return null;
            }

            var productGroup = PluginContext.Operations.TryGetProductGroupById(productGroupId.Value);
            if (productGroup != null)
            {
                return productGroup;
            }

            throw new EntityNotFoundException(typeof(IProductGroup), productGroupId.Value,
                    ErrorCode.ProductGroupNotFound);
        }

        public static IRemovalType GetRemovalType(Guid? removalTypeId)
        {
            if (removalTypeId == null)
            {
                // Without an id, the first active removal type is used; First throws
                // InvalidOperationException if none are active.
                return PluginContext.Operations.GetActiveRemovalTypes().First();
            }

            var removalType = PluginContext.Operations.TryGetRemovalTypeById(removalTypeId.Value);
            if (removalType == null)
            {
                // This is a plain Exception, so the processors' EntityNotFoundException catches
                // skip it and it is reported through the general internal-error path.
                throw new Exception($"RemovalType with id {removalTypeId.Value} not found!");
            }

            return removalType;
        }

        /// <summary>
        /// The checks run in this order: None, then the user when one is supplied, then Cafe, then
        /// Waiter. Because HasFlag is used, combined values fall through: User|Cafe without a user
        /// passes the exact-equality guard and ends as a cafe write-off, while User|Cafe with a
        /// user goes to the user.
        /// </summary>
        public static WriteoffOptions GetWriteoffOptions(IRemovalType removalType, IUser user = null)
        {
            if (removalType.WriteoffType.Equals(WriteoffType.None))
            {
                return WriteoffOptions.WithoutWriteoff(removalType);
            }

            if (user == null)
            {
                // Only the exact value User is rejected here; combinations that contain User are
                // left to the flag checks below.
                if (removalType.WriteoffType.Equals(WriteoffType.User))
                {
                    throw new NotSupportedException($"User required for write-off type '{removalType.WriteoffType}'.");
                }
            }

            if (removalType.WriteoffType.HasFlag(WriteoffType.User) && user != null)
            {
                return WriteoffOptions.WriteoffToUser(removalType, user);
            }

            if (removalType.WriteoffType.HasFlag(WriteoffType.Cafe))
            {
                return WriteoffOptions.WriteoffToCafe(removalType);
            }

            if (removalType.WriteoffType.HasFlag(WriteoffType.Waiter))
            {
                return WriteoffOptions.WriteoffToWaiter(removalType);
            }

            throw new NotSupportedException($"Write-off type '{removalType.WriteoffType}' is not supported.");
        }
    }
}
