/*
 * Applies a courier change sent for a delivery order. Update loads the order and the user, changes
 * the courier in a fresh edit session and submits it with the current credentials. It then
 * notifies the front and queues an upload of the updated order under the command's correlation id.
 * If Update throws, Process marks the order with a problem status and a localized comment in a
 * separate session, then rethrows. That marking step logs and swallows its own errors, so the
 * exception from Update is the one that propagates.
 */
using System;

using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.Utils;

using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Priority;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Процессор команды обновления курьера заказа
	/// </summary>
	public sealed class UpdateDeliveryCourierProcessor : CommandProcessor<UpdateOrderCourierRequest>
	{
		public UpdateDeliveryCourierProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		/// <summary>
		/// Процесс обработки команды UpdateOrderCourier
		/// </summary>
		/// <param name="request">запрос</param>
		/// <param name="log">информация о команде</param>
		protected override void Process(UpdateOrderCourierRequest request, CommandContextLogger log)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			// There is no null check on log, so a null log fails here with a
			// NullReferenceException before any work is done.
			log.Info("Start updating order courier.");
			try
			{
				Update(request, log);
			}
			catch (Exception exception)
			{
				log.Warn($"Can not update order courier: [Request: {request.ToJson()}, Exception: {exception}].");
				// The problem is recorded before the rethrow, so the order carries a visible
				// problem mark even though the command fails.
				SetSavingCourierProblem(request.OrderId, log);
				throw;
			}
			log.Info($"Finish updating order courier: [OrderId: {request.OrderId}].");
		}

		/// <summary>
		/// Обновление курьера доставки
		/// </summary>
		/// <param name="request">текст запроса</param>
		/// <param name="log">лог</param>
		private void Update(UpdateOrderCourierRequest request, CommandContextLogger log)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (log == null) throw new ArgumentNullException(nameof(log));

			var deliveryOrder = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);

			// The courier is resolved from the request's CourierId and passed as-is to
			// ChangeDeliveryCourier.
			var courier = PluginContext.Operations.GetUserById(request.CourierId);

			var editSession = PluginContext.Operations.CreateEditSession();
			editSession.ChangeDeliveryCourier(true, deliveryOrder, courier);

			var credentials = PluginContext.Operations.GetCredentials();
			// Edits reach the order only when SubmitChanges runs. Because the notification and
			// upload come after it, a failed submit queues no upload.
			PluginContext.Operations.SubmitChanges(editSession, credentials);

			PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(deliveryOrder.Number,
				deliveryOrder.ExpectedDeliverTime);

			// The upload is queued only after the submit and the front notification have
			// succeeded. It is tagged with the command's correlation id.
			MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
		}

		/// <summary>
		/// Uses its own edit session so the problem mark does not depend on the session that
		/// failed. Any error here, including a failed order lookup, is only logged as an error,
		/// which keeps the original exception from being replaced.
		/// </summary>
		private static void SetSavingCourierProblem(Guid orderId, CommandContextLogger log)
		{
			if (log == null) throw new ArgumentNullException(nameof(log));

			try
			{
				var deliveryOrder = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
				var credentials = PluginContext.Operations.GetCredentials();

				var editSession = PluginContext.Operations.CreateEditSession();
				editSession.ChangeDeliveryProblemStatus(true, deliveryOrder);
				editSession.ChangeDeliveryProblemComment(TransportLocalResources.ProblemUpdateDeliveryCourier, deliveryOrder);

				PluginContext.Operations.SubmitChanges(editSession, credentials);
			}
			catch (Exception ex)
			{
				log.Error($"Can not save problem about update order courier: [Exception: {ex}].");
			}
		}
	}
}
