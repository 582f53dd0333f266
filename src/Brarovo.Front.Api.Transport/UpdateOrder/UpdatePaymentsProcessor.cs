/*
 * Adds prepayments sent from outside to an order, which may or may not be a delivery order. Update
 * stages the payment items in an edit session. Only if at least one prepayment was prepared does
 * it submit, run PaymentProccessing.ProcessPrepayments on the submitted entities and notify the
 * front. Delivery orders also get sum logging and a queued upload, while ordinary orders get only
 * the ordinary front notification. When nothing is prepared, nothing is submitted, notified or
 * uploaded. On failure, Process flags delivery orders with a problem comment and rethrows.
 */
using System;
using System.Linq;

using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.Utils;

using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.Common;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Priority;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Процессор команды обновления предоплат заказа
	/// </summary>
	public sealed class UpdatePaymentsProcessor : CommandProcessor<UpdateOrderPaymentsRequest>
	{
		public UpdatePaymentsProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		/// <summary>
		/// Процесс обработки команды UpdateOrderPayments
		/// </summary>
		/// <param name="request">запрос</param>
		/// <param name="log">информация о команде</param>
		protected override void Process(UpdateOrderPaymentsRequest request, CommandContextLogger log)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (log == null) throw new ArgumentNullException(nameof(log));

			log.Info("Start updating the order payments.");
			try
			{
				Update(request, log);
			}
			catch (Exception exception)
			{
				log.Warn($"Can not update order payments: [Request: {request.ToJson()}, Exception: {exception}].");
				// Called before the rethrow. For an order that is not a delivery order it makes no
				// change.
				SetSavingPaymentsProblem(request.OrderId, log);
				throw;
			}
			log.Info($"Finish updating the order payments: [OrderId: {request.OrderId}].");
		}

		/// <summary>
		/// Обновление предоплат
		/// </summary>
		/// <param name="request">текст запроса</param>
		/// <param name="log">лог</param>
		private void Update(UpdateOrderPaymentsRequest request, CommandContextLogger log)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (log == null) throw new ArgumentNullException(nameof(log));

			var order = PluginContext.Operations.GetRequiredOrder(request.OrderId);
			// The as-cast gives null for an ordinary order. That null selects the non-delivery
			// branches below: no sum logging, no upload, and the ordinary front notification.
			var deliveryOrder = order as IDeliveryOrder;
		    if (deliveryOrder != null)
		    {
                log.LogSumAndDiscounts(deliveryOrder, "before UpdatePaymentsProcessor");
            }

			var editSession = PluginContext.Operations.CreateEditSession();

			// The payment items are copied into a list before being handed to the edit session.
			// The returned prepared prepayments decide whether anything is submitted at all.
			var preparedPreprepayments = editSession.AddExternalPrepayments(order,
				request
				.PaymentItems
				.ToList());

			// An empty result ends the method with no submit, processing or notification. The
			// unsubmitted edit session is simply discarded.
			if (preparedPreprepayments.Any())
			{
				var credentials = PluginContext.Operations.GetCredentials();

				// The entities returned by the submit are passed to ProcessPrepayments, so the
				// prepayments must be submitted before they are processed.
				var submitedEntities = PluginContext.Operations.SubmitChanges(editSession, credentials);
				log.Info($"Changes were submited for order {order.Id}, with {log.CorrelationId}.");

				PaymentProccessing.ProcessPrepayments(PluginContext.Operations,
					credentials,
					preparedPreprepayments,
					order,
					submitedEntities);

			    if (deliveryOrder != null)
			    {
                    PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(deliveryOrder.Number,
                        deliveryOrder.ExpectedDeliverTime);
                    log.LogSumAndDiscounts(deliveryOrder, "after UpdatePaymentsProcessor");
					// Only delivery orders are queued for upload, tagged with the command's
					// correlation id.
					MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
				}
				else
				    PluginContextEx.OrderOperationsNotifier.PostChangeOrderNotificationToFront(order.Number);
			}
		}

		private void SetSavingPaymentsProblem(Guid orderId, CommandContextLogger log)
		{
			if (log == null) throw new ArgumentNullException(nameof(log));

			try
			{
				// Only delivery orders carry a problem status. For any other order the method
				// returns without opening a session.
				var order = PluginContext.Operations.GetRequiredOrder(orderId) as IDeliveryOrder;
				if (order == null) return;

				var credentials = PluginContext.Operations.GetCredentials();

				var editSession = PluginContext.Operations.CreateEditSession();
				editSession.ChangeDeliveryProblemStatus(true, order);
				editSession.ChangeDeliveryProblemComment(TransportLocalResources.ProblemUpdateDeliveryPayments,
					order);

				PluginContext.Operations.SubmitChanges(editSession, credentials);
			}
			catch (Exception ex)
			{
				// Errors while recording the problem are only logged, so the exception rethrown by
				// Process stays the one from Update.
				log.Error($"Can not save problem about update delivery payments: [Exception: {ex}].");
			}
		}
	}
}
