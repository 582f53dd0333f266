/*
 * Listens for ride change notifications, throttled by the sync interval, and relays them to
 * transport. A removed ride is logged and uploaded as a ride deletion through the messages queue.
 * Every other event type passes the ride id to the base notifier set up for
 * FrontSyncEntityType.Deliveries. Errors in the handler are logged with the event type and ride id
 * and are not rethrown.
 */
using System;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure.Notifications;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.Logging;
using iikoTransport.SyncService.Contracts.Front;
using iikoTransport.Utils;


namespace Brarovo.Front.Api.Transport.DeliveryOrders
{
	/// <summary>
	/// Оповещатель об изменении доставки.
	/// </summary>
	public sealed class RideChangeNotifier : BaseNotifier
	{
		/// <summary>
		/// Создает экземпляр класса <see cref="RideChangeNotifier"/>.
		/// </summary>
		/// <param name="syncInterval">Интервал пакетной синхронизации.</param>
		public RideChangeNotifier(TimeSpan syncInterval, IMessagesQueueManager messagesQueueManager, ILog logger)
			:
				base(syncInterval, messagesQueueManager, logger, FrontSyncEntityType.Deliveries)
		{
			Subscription = PluginContext.Notifications.DeliveryRideChanged.DelayAndGetLast(syncInterval)
										.Subscribe(OnRideChanged);
		}

		#region prot

		protected override IDisposable Subscription { get; set; }

		#endregion

		#region priv

		private void OnRideChanged(Brarovo.Front.Api.Data.Common.EntityChangedEventArgs<Ride> args)
		{
            // The whole event is serialized to the log before any handling, so this entry exists
            // even when processing then fails.
            Logger.Info($"OnRideChanged {args.ToJson()}");

			var ride = args.Entity;

			try
			{
				if (args.EventType == Data.Common.EntityEventType.Removed)
				{
					Logger.Info(string.Format("Ride deleted [id: {0}, orderId: {1}, ", ride.Id, ride.OrderId) +
						string.Format("externalId: {0}, rideStatus: {1}, deliveryStatus: {2}].",
							ride.ExternalId, ride.Status, ride.StatusDetails));
					MessagesQueueManager.UploadRideDelete(ride);
				}
				else
					NotifyEntityChanged(ride.Id);
			}
			catch (Exception ex)
			{
				Logger.Error(
					"Unhandled error in RideChangeNotifier " +
						string.Format("[eventType: {0}, rideId: {1}].",
							args.EventType, ride.Id),
					ex);
			}
		}

		#endregion
	}
}
