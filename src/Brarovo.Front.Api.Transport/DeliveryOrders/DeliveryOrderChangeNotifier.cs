/*
 * Reacts to delivery order change notifications, throttled by the sync interval, and passes them
 * on to transport. A removed order is logged and uploaded to the messages queue as an order
 * deletion. Any other change first checks for delivery orders changed since the last revision. The
 * base notifier gets the delivery id only when that check finds some. Exceptions in the handler
 * are logged with the order's details and do not propagate out of the subscription callback.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure.Notifications;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.Logging;
using iikoTransport.SyncService.Contracts.Front;
using iikoTransport.Utils;

namespace Brarovo.Front.Api.Transport.DeliveryOrders
{
	/// <summary>
	/// Оповещатель об изменении заказа на доставку.
	/// </summary>
	public sealed class DeliveryOrderChangeNotifier : BaseNotifier
	{
		/// <summary>
		/// Создает экземпляр класса <see cref="DeliveryOrderChangeNotifier"/>.
		/// </summary>
		/// <param name="syncInterval">Интервал пакетной синхронизации.</param>
		public DeliveryOrderChangeNotifier(TimeSpan syncInterval, IMessagesQueueManager messagesQueueManager, ILog logger)
			:
				base(syncInterval, messagesQueueManager, logger, FrontSyncEntityType.IikoDeliveryOrders)
		{
			// The same syncInterval given to the base class also drives DelayAndGetLast, and the
			// subscription handle is kept in Subscription.
			Subscription = PluginContext.Notifications.DeliveryOrderChanged.DelayAndGetLast(syncInterval)
										.Subscribe(OnDeliveryOrderChanged);
		}

		#region prot

		protected override IDisposable Subscription { get; set; }

		#endregion

		#region priv

		private void OnDeliveryOrderChanged(Brarovo.Front.Api.Data.Common.EntityChangedEventArgs<IDeliveryOrder> args)
		{
			var order = args.Entity;

			try
			{
				Logger.Info($"Delivery {order.DeliveryId} ({order.Id}) changed. DeliveryStatus: {order.DeliveryStatus}," +
					$"ResultSum {"OnDeliveryOrderChanged"}: {order.ResultSum:F2}");

				// Discounts are logged only when present; a null list and an empty list both skip
				// this entry.
				if(order.Discounts != null && order.Discounts.Count > 0)
				{
					Logger.Info($"Discounts: {order.Discounts.ToJson()}");
				}

				if (args.EventType == Data.Common.EntityEventType.Removed)
				{
					Logger.Info(
						string.Format("Delivery order deleted [orderNumber: {0}, orderId: {1}, ", order.Number, order.Id) +
						string.Format(
							"deliveryId: {0}, orderStatus: {1}, deliveryStatus: {2}].",
							order.DeliveryId, order.Status, order.DeliveryStatus));
					MessagesQueueManager.UploadOrderDelete(order);
				}
				else
				{
					// Although one order triggered the event, this query covers every delivery
					// order changed since the last recorded revision and applies
					// SkipExternalOrders. An empty result means nothing is due for transport, so
					// the base is not notified.
					var orders = DeliveryOrdersUpdateHelper.GetChangedDeliveryOrders(
						DeliveryOrdersUpdateInfo.GetLastRevision(),
						DeliveryOrdersUpdateInfo.SkipExternalOrders);
					if (orders.Length == 0)
					{
						Logger.Info($"{nameof(OnDeliveryOrderChanged)} skip call (0 changed orders for transport).");
						return;
					}
					// Only the triggering order's delivery id is passed on; the entity type comes
					// from the constructor.
					NotifyEntityChanged(order.DeliveryId);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(
					"Unhandled error in DeliveryOrderChangeNotifier " +
						string.Format("[eventType: {0}, orderNumber: {1}, orderId: {2}, ", args.EventType,
							order.Number, order.Id) +
						string.Format(
							"deliveryId: {0}, orderStatus: {1}, deliveryStatus: {2}].",
							order.DeliveryId, order.Status, order.DeliveryStatus),
					ex);
			}
		}

		#endregion
	}
}
