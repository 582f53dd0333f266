/*
 * Forwards kitchen order change notifications to the messages queue, sending removals as deletes
 * and every other event as an update. Events pass through DelayAndGetLast with the sync interval
 * before they reach the handler. The subscription lives until Dispose is called.
 */
using System;

using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;

using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.Logging;

namespace Brarovo.Front.Api.Transport.KitchenOrders
{
	public sealed class KitchenOrderChangeNotifier : IDisposable
	{
		private readonly IMessagesQueueManager messagesQueueManager;
		private readonly IDisposable resources;
		private readonly ILog logger;
		
		public KitchenOrderChangeNotifier(TimeSpan syncInterval, IMessagesQueueManager messagesQueueManager, ILog logger)
		{
			// Subscribing ties the handler to the notification stream. The returned handle is kept
			// so that Dispose can end the subscription.
			resources = PluginContext.Notifications.KitchenOrderChanged
				.DelayAndGetLast(syncInterval)
				.Subscribe(OnKitchenOrderChanged);

			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
			this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
		}

		private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
		{
			IKitchenOrder kitchenOrder = args.Entity;
			try
			{
				// Only Removed produces a delete. Every other event type, including additions,
				// produces an update.
				if (args.EventType == EntityEventType.Removed)
				{
					logger.Info($"Kitchen order {kitchenOrder.Number} ({kitchenOrder.Id}) deleted.");
					messagesQueueManager.UploadKitchenOrderDelete(kitchenOrder);
				}
				else
				{
					logger.Info($"Kitchen order {kitchenOrder.Number} ({kitchenOrder.Id}) changed.");
					messagesQueueManager.UploadKitchenOrderUpdate(kitchenOrder, null);
				}
			}
			catch (Exception e)
			{
				logger.Error($"Unhandled error in KitchenOrderChangeNotifier " +
							$"[eventType: {args.EventType}, orderNumber: {kitchenOrder.Number}, orderId: {kitchenOrder.Id}].", e);
			}
		}

		public void Dispose()
		{
			resources.Dispose();
		}
	}
}
