/*
 * Applies a change of the external courier service on a delivery order. Update writes the service
 * id and name into an edit session and submits it. It then notifies the front and queues an upload
 * of the order under the command's correlation id. If any step throws, Process flags the order
 * with a problem status and a localized ECS comment, then rethrows. The flagging step logs and
 * swallows its own failures so it cannot hide the original error.
 */
using System;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.Utils;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Priority;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Процессор команды обновления внешнего сервиса доставки (ECS)
	/// </summary>
	public sealed class UpdateDeliveryEcsProcessor : CommandProcessor<UpdateOrderEcsRequest>
	{
		public UpdateDeliveryEcsProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		/// <summary>
		/// Процесс обработки команды UpdateOrderEcs
		/// </summary>
		/// <param name="request">запрос</param>
		/// <param name="log">информация о команде</param>
		protected override void Process(UpdateOrderEcsRequest request, CommandContextLogger log)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));

			// log is not null-checked in Process, so a null log fails here before Update can run.
			log.Info("Start updating order ECS.");
			try
			{
				Update(request, log);
			}
			catch (Exception exception)
			{
				log.Warn($"Can not update order ECS: [Request: {request.ToJson()}, Exception: {exception}].");
				// Runs before the rethrow so the order is marked as a problem even though the
				// command fails.
				SetSavingProblem(request.OrderId, log);
				throw;
			}
			log.Info($"Finish updating order ECS: [OrderId: {request.OrderId}].");
		}

		/// <summary>
		/// Обновление EСS доставки
		/// </summary>
		/// <param name="request">текст запроса</param>
		/// <param name="log">лог</param>
		private void Update(UpdateOrderEcsRequest request, CommandContextLogger log)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (log == null) throw new ArgumentNullException(nameof(log));

			var deliveryOrder = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);

			var editSession = PluginContext.Operations.CreateEditSession();
			// ServiceId must be set: reading Value of an empty nullable throws. That sends the
			// command down the problem path in Process with nothing submitted.
			editSession.ChangeDeliveryExternalCourierService(
				request.ServiceId.Value,
				request.ServiceName,
				deliveryOrder);

			var credentials = PluginContext.Operations.GetCredentials();
			// Nothing is applied until this submit. The notification and upload below are reached
			// only if it succeeds.
			PluginContext.Operations.SubmitChanges(editSession, credentials);

			PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(deliveryOrder.Number,
				deliveryOrder.ExpectedDeliverTime);

			MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
		}

		/// <summary>
		/// Opens a separate edit session to set the problem flag and comment. Any exception, such
		/// as a failed order lookup or submit, is logged as an error and not rethrown.
		/// </summary>
		private static void SetSavingProblem(Guid orderId, CommandContextLogger log)
		{
			if (log == null) throw new ArgumentNullException(nameof(log));

			try
			{
				var deliveryOrder = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
				var credentials = PluginContext.Operations.GetCredentials();

				var editSession = PluginContext.Operations.CreateEditSession();
				editSession.ChangeDeliveryProblemStatus(true, deliveryOrder);
				editSession.ChangeDeliveryProblemComment(TransportLocalResources.ProblemUpdateDeliveryEcs, deliveryOrder);

				PluginContext.Operations.SubmitChanges(editSession, credentials);
			}
			catch (Exception ex)
			{
				log.Error($"Can not save problem about update order ECS: [Exception: {ex}].");
			}
		}
	}
}
