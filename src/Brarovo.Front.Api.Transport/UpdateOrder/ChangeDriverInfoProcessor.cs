/*
 * Sets a delivery order's courier to the driver named in the request, or clears it when DriverId
 * is null, then uploads the delivery order to the message queue. If Update throws, Process logs
 * the request as JSON and tries to mark the order as a problem with a localized comment. It then
 * rethrows the original exception. The front is notified only when the courier actually differed,
 * but the queue upload runs in both cases.
 */
using System;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using static Brarovo.Front.Api.Transport.Infrastructure.PluginContextEx;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Localization.Resources;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.Utils;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	public sealed class ChangeDriverInfoProcessor : CommandProcessor<ChangeDriverInfoRequest>
	{
		public ChangeDriverInfoProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		protected override void Process(ChangeDriverInfoRequest request, CommandContextLogger log)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));

			log.Info("Start changing driver info.");

			try
			{
				Update(request, log);
			}
			catch (Exception ex)
			{
				log.Warn($"Can not change driver info: [Request: {request.ToJson()}, Exception: {ex}].");
				SetChangingDriverInfoProblem(request.OrderId, log);

				// Rethrows the original exception with its stack, whether or not the problem flag
				// was saved.
				throw;
			}

			log.Info($"Finish changing driver info: [OrderId: {request.OrderId}].");
		}

		private void Update(ChangeDriverInfoRequest request, CommandContextLogger log)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (log == null)
				throw new ArgumentNullException(nameof(log));

			var driverChanged = false;

			var order = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			var oldCourierId = order.Courier?.Id;

			// Compares nullable ids, so both null means nothing changes. Example: current courier
			// A with DriverId null removes the courier.
			if (oldCourierId != request.DriverId)
			{
				log.Info($"Changing delivery courier: {order.Courier?.Id} -> {request.DriverId}.");

				var courier = request.DriverId != null
					? PluginContext.Operations.GetUserById(request.DriverId.Value)
					: null;

				var editSession = PluginContext.Operations.CreateEditSession();
				// The first argument is true only when a courier was loaded, so a null DriverId
				// passes false together with a null courier.
				editSession.ChangeDeliveryCourier(courier != null, order, courier);
				PluginContext.Operations.SubmitChanges(editSession, PluginContext.Operations.GetCredentials());
				driverChanged = true;
			}
			else
			{
				log.Info("Delivery courier is the same as requested, skipping courier change.");
			}

			if (driverChanged)
			{
				PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(order.Number, order.ExpectedDeliverTime);
			}

			// Runs even when the courier was already the requested one.
			MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
		}

		/// <summary>
		/// Sets the problem flag and the localized problem comment in one submitted edit session.
		/// Any failure is only logged, so the exception Process rethrows stays the one from Update.
		/// </summary>
		private static void SetChangingDriverInfoProblem(Guid orderId, CommandContextLogger log)
		{
			if (log == null)
				throw new ArgumentNullException(nameof(log));

			try
			{
				var order = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
				var credentials = PluginContext.Operations.GetCredentials();
				var editSession = PluginContext.Operations.CreateEditSession();
				editSession.ChangeDeliveryProblemStatus(true, order);
				editSession.ChangeDeliveryProblemComment(TransportLocalResources.ProblemUpdateDeliveryCourier, order);
				PluginContext.Operations.SubmitChanges(editSession, credentials);
			}
			catch (Exception ex)
			{
				log.Error($"Can not save problem about change driver info: [Exception: {ex}].");
			}
		}
	}
}
