/*
 * Turns order changes into outgoing queue messages for table orders. The constructor subscribes
 * OnTableOrderChanged to the order-changed notifications passed through DelayAndGetLast with the
 * sync interval, and Dispose ends that subscription. Delivery orders are ignored. A deletion is
 * always uploaded as a delete, while any other change is uploaded as an update only if the order
 * carries an external ID.
 */
using System;
using iikoTransport.Logging;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Properties;

namespace Brarovo.Front.Api.Transport.TableOrders
{
    public sealed class TableOrderChangeNotifier : IDisposable
    {
        private readonly IMessagesQueueManager messagesQueueManager;
        /// <summary>
        /// The subscription handle; disposing it stops further calls to OnTableOrderChanged.
        /// </summary>
        private readonly IDisposable resources;
        private readonly ILog logger;

        public TableOrderChangeNotifier(TimeSpan syncInterval, IMessagesQueueManager messagesQueueManager, ILog logger)
        {
            resources = PluginContext.Notifications.OrderChanged
                .DelayAndGetLast(syncInterval)
                .Subscribe(OnTableOrderChanged);

            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
        }

        private void OnTableOrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            var order = args.Entity;
            if (order is IDeliveryOrder)
            {
                return;
            }

            Guid? externalId = null;
            // Deletions skip the external ID check, so they are uploaded even for orders never
            // given an ID, and externalId stays null in the error log.
            var orderDeleted = args.EventType == EntityEventType.Deleted;
            if (!orderDeleted)
            {
                externalId = order.TryGetExternalId();
                if (externalId is null)
                {
                    return; // Not our order, means no external ID was initiated for it.
                }
            }

            try
            {
                if (orderDeleted)
                {            
                    logger.Info($"Order {order.Number} ({order.Id}) deleted.");
                    messagesQueueManager.UploadTableOrderDelete(order);
                }
                else
                {
                    logger.Info($"Order {order.Number} ({order.Id}) changed.");
                    messagesQueueManager.UploadTableOrderUpdate(order, null);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so a failed upload does not escape the
                // notification handler.
                logger.Error(
                    $"Unhandled error in {nameof(TableOrderChangeNotifier)} " +
                    $"[eventType: {args.EventType}, orderNumber: {order.Number}, orderId: {order.Id}, externalId: {externalId}].",
                    e);
            }
        }

        public void Dispose()
        {
            this.resources.Dispose();
        }
    }
}
