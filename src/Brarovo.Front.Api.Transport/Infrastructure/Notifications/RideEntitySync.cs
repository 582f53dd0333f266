/*
 * Binds ride synchronization to the DeliveryOrderTransportRide entity type. It logs and returns -1
 * as the front revision and supplies a RideChangeNotifier built from the given interval, queue
 * manager and plugin log.
 */
using System;

using Brarovo.Front.Api.Transport.DeliveryOrders;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Rides;

namespace Brarovo.Front.Api.Transport.Infrastructure.Notifications
{
	public class RideEntitySync : BaseRevisionEntitySync
	{
		public RideEntitySync() : base(global::iikoTransport.TransportService.Contracts.SyncSystem.FrontSyncEntityType.DeliveryOrderTransportRide)
		{
		}

		public override long GetFrontRevision()
		{
			PluginContext.Log.Info($"Current rides revision is {-1}");
			return -1;
		}

		public override BaseNotifier CreateNotifier(TimeSpan syncInterval, IMessagesQueueManager messagesQueueManager)
		{
			return new RideChangeNotifier(syncInterval, messagesQueueManager, PluginContextEx.Log);
		}
	}
}
