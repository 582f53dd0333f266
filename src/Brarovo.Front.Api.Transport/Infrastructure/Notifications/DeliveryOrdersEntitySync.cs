/*
 * Revision sync for delivery orders: it reads the current revision through the plugin operations
 * and creates a DeliveryOrderChangeNotifier that logs to the plugin log.
 */
using System;
using Brarovo.Front.Api.Transport.DeliveryOrders;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.TransportService.Contracts.SyncSystem;

namespace Brarovo.Front.Api.Transport.Infrastructure.Notifications
{
    public class DeliveryOrdersEntitySync : BaseRevisionEntitySync
    {
        public DeliveryOrdersEntitySync() : base(FrontSyncEntityType.DeliveryOrders)
        {
        }

        public override long GetFrontRevision()
        {
            PluginContext.Log.Info("Get current delivery orders revision");
            // Only RevisionTo is taken from this result; the entities returned for start revision
            // -1 are ignored, and the revision is logged before and after the read.
            var result = PluginContext.Operations.GetChangedDeliveryOrders(-1);
            var actualRevisionTo = result.RevisionTo;
            PluginContext.Log.Info($"Current delivery orders revision is {actualRevisionTo}");
            return actualRevisionTo;
        }

        public override BaseNotifier CreateNotifier(TimeSpan syncInterval, IMessagesQueueManager messagesQueueManager)
        {
            return new DeliveryOrderChangeNotifier(syncInterval, messagesQueueManager, PluginContextEx.Log);
        }
    }
}
