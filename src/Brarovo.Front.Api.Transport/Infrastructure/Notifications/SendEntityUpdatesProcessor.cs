/*
 * Answers a cloud request for entity updates by collecting changed delivery orders or rides from a
 * start revision and uploading them through the messages queue. ProcessCommand validates the
 * request and dispatches on entity type; any other type throws. Order sending relies on
 * DeliveryOrdersUpdateInfo for emergency-mode throttling, filtering of external orders and the
 * send cap, and it records the revision and the emergency send time there. The static senders can
 * also be called without ProcessCommand.
 */
using System;
using System.Linq;

using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.DeliveryOrders;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Rides;

using iikoTransport.Logging;
using iikoTransport.SyncService.Contracts.Front.Incoming;

namespace Brarovo.Front.Api.Transport.Infrastructure.Notifications
{
	public class SendEntityUpdatesProcessor
	{
		private readonly IMessagesQueueManager messagesQueueManager;

		/// <summary>
		/// Cap applied to delivery orders only when FixFrontExchange is set; the last 15 in the
		/// returned order are kept.
		/// </summary>
		private const int MaxEntitiesToSend = 15;

		public SendEntityUpdatesProcessor(IMessagesQueueManager messagesQueueManager)
		{
			this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
		}

		public void ProcessCommand(SendEntityUpdatesRequest request, string route, Guid correlationId)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}
			if (string.IsNullOrWhiteSpace(route))
			{
				throw new ArgumentNullException(nameof(route));
			}
			PluginContext.Log.Info(string.Format("[{0}:{1}]. Request to send {2} updates starting from revision {3} to cloud.", route, correlationId, request.EntityType, request.StartRevision));
			switch (request.EntityType)
			{
				case global::iikoTransport.SyncService.Contracts.Front.FrontSyncEntityType.DeliveryOrder:
					SendDeliveryOrderUpdates(messagesQueueManager, request.StartRevision, correlationId);
					break;
				case global::iikoTransport.SyncService.Contracts.Front.FrontSyncEntityType.DeliveryOrderTransportRide:
					SendRideUpdates(messagesQueueManager, request.StartRevision, correlationId);
					break;

				default:
					throw new ArgumentOutOfRangeException($"Unsupported SendEntityUpdatesRequest entity type: {request.EntityType}.");
			}
		}

		public static void SendDeliveryOrderUpdates(IMessagesQueueManager messagesQueueManager, long startRevision, Guid correlationId)
		{
			var isEmergencyMode = DeliveryOrdersUpdateInfo.CheckEmergencyMode(startRevision);
			// In emergency mode, a send within the past minute suppresses this one: a send 30
			// seconds ago causes a skip, and one 61 seconds ago lets this one proceed.
			if (isEmergencyMode && DeliveryOrdersUpdateInfo.EmergencyModeLastSendTime > DateTime.UtcNow.AddMinutes(-1))
			{
				PluginContext.Log.Info($"Emergency mode: skip send order updates. CorrelationId {correlationId}.");
				return;
			}

			var orders = DeliveryOrdersUpdateHelper.GetChangedDeliveryOrders(startRevision, DeliveryOrdersUpdateInfo.SkipExternalOrders);
			// An empty result returns before UpdateLastRevision, so the stored revision is left
			// unchanged.
			if (orders.Length == 0)
			{
				PluginContext.Log.Info($"{nameof(SendDeliveryOrderUpdates)} skip call (0 changed orders for transport). CorrelationId {correlationId}.");
				return;
			}

			if (DeliveryOrdersUpdateInfo.FixFrontExchange)
			{
				if (orders.Length > MaxEntitiesToSend)
				{
					PluginContext.Log.Info($"Get only last " + MaxEntitiesToSend + " entities to send");
					// For example, 40 changed orders are cut to the items at positions 25 through
					// 39.
					orders = orders.TakeLast(MaxEntitiesToSend).ToArray();
				}
			}

			PluginContext.Log.Info(GetOrderUpdatesDetails(correlationId, orders));
			messagesQueueManager.UploadOrderUpdates(orders, startRevision, correlationId);
			// The revision and the emergency send time are recorded only after UploadOrderUpdates
			// returns, so an upload that throws leaves them unchanged.
			DeliveryOrdersUpdateInfo.UpdateLastRevision(startRevision);
			if (isEmergencyMode)
			{
				DeliveryOrdersUpdateInfo.EmergencyModeLastSendTime = DateTime.UtcNow;
				messagesQueueManager.EmergencyMode(correlationId);
			}
		}

		public static void SendRideUpdates(IMessagesQueueManager messagesQueueManager, long startRevision, Guid correlationId, int? entitiesCount = null)
		{
			// The revision is narrowed to int for the ride query. Unlike orders, an empty ride
			// list is still uploaded.
			var rides = FakeApi.GetChangedRides(PluginContext.Operations, (int)startRevision).Entities.Select(x => x.Entity).ToArray();
			// ProcessCommand passes no count, so only direct callers cap rides. For example, 10
			// rides with a count of 4 keep the last 4.
			if (entitiesCount != null && rides.Length > entitiesCount)
			{
				PluginContext.Log.Info($"Get only last {entitiesCount} entities");
				rides = rides.TakeLast(entitiesCount.Value).ToArray();
			}

			PluginContext.Log.Info(GetRideUpdatesDetails(correlationId, rides));
			messagesQueueManager.UploadRideUpdates(rides, startRevision, correlationId);
		}

		private static string GetOrderUpdatesDetails(Guid correlationId, IDeliveryOrder[] orders)
		{
			var message = $"[{correlationId}]. Sending {orders.Length} delivery orders to cloud";

			// At most 20 orders are listed, while the count covers all of them. The list of orders
			// with a courier service is capped at 20 separately and shows delivery ids only.
			var orderInfos =
				orders.Take(20).Select(order => $"(OrderId = {order.Id}, DeliveryId = {order.DeliveryId})").ToArray();
			if (orderInfos.Any())
				message += ": " + string.Join("; ", orderInfos);

			var ordersWithEcsAssigned =
				orders.Where(order => order.ExternalCourierServiceData != null).Take(20).Select(order => order.DeliveryId.ToString()).ToArray();
			if (ordersWithEcsAssigned.Any())
				message += ". Orders with ECS assigned: " + string.Join("; ", ordersWithEcsAssigned);

			return message;
		}

		private static string GetRideUpdatesDetails(Guid correlationId, Ride[] rides)
		{
			var message = $"[{correlationId}]. Sending {rides.Length} rides to cloud";

			// Uses the same 20-item cap as orders. With no rides the message ends after the count,
			// as in "[<id>]. Sending 0 rides to cloud".
			var rideInfos = rides.Take(20).Select(ride => $"(RideId = {ride.Id})").ToArray();

			if (rideInfos.Any())
				message += ": " + string.Join("; ", rideInfos);

			return message;
		}
	}
}
