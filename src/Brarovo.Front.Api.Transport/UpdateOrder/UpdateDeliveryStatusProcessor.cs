/*
 * Applies a delivery status sent by the transport to a front delivery order. Update compares the
 * order's current status with the requested one. A move to ReadyForDelivery or OnWay from an early
 * status goes through the front's print, prepare, pay and send operations and returns at once,
 * skipping the submit, notification and upload at the end. The remaining accepted pairs (OnWay to
 * Delivered, Delivered back to OnWay, the unchanged pairs and "no status") are written through an
 * edit session, submitted, announced to the front and queued for upload. Any other pair is
 * rejected as changed at the checkout. On failure, Process marks the order with a problem comment
 * and rethrows.
 */
using System;
using System.Linq;

using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Priority;
using Brarovo.Front.Localization.Resources;

using iikoTransport.OrdersService.Contracts.Front.Common;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.Utils;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using DeliveryStatus = iikoTransport.OrdersService.Contracts.Front.Common.DeliveryStatus;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Процессор команды обновления статуса доставки
	/// </summary>
	public sealed class UpdateDeliveryStatusProcessor : CommandProcessor<UpdateDeliveryStatusRequest>
	{
		public UpdateDeliveryStatusProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		/// <summary>
		/// Процесс обработки команды UpdateDeliveryStatus
		/// </summary>
		/// <param name="request">запрос</param>
		/// <param name="log">информация о команде</param>
		protected override void Process(UpdateDeliveryStatusRequest request, CommandContextLogger log)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (log == null) throw new ArgumentNullException(nameof(log));

			log.Info("Start updating the delivery status.");
			try
			{
				Update(request, log);
			}
			catch (Exception exception)
			{
				log.Warn($"Can not update delivery status: [Request: {request.ToJson()}, Exception: {exception}].");
				// Any exception from Update, including the validation errors raised below, also
				// marks the order as a problem before the rethrow.
				SetSavingStatusProblem(request.OrderId, log);
				throw;
			}
			log.Info($"Finish updating the delivery status: [OrderId: {request.OrderId}].");
		}

		/// <summary>
		/// Обновление статуса доставки
		/// </summary>
		/// <param name="request">текст запроса</param>
		/// <param name="log">лог</param>
		private void Update(UpdateDeliveryStatusRequest request, CommandContextLogger log)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (log == null) throw new ArgumentNullException(nameof(log));

			var order = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			
			// Sums and discounts are logged before and after the change. The early-return paths
			// skip the "after" entry.
			log.LogSumAndDiscounts(order, "before UpdateDeliveryStatusProcessor");

			var currentDeliveryStatus = order.DeliveryStatus;
			var newDeliveryStatus = request.DeliveryStatus;
			// The host's payment-time option decides where payment happens: OnPrepare pays while
			// preparing the delivery, OnSending pays just before sending.
			var paymentTimeOption = PluginContext.Operations.GetHostDeliverySettings().DeliveryPaymentTimeOption;
			log.Info($"Current order status: {currentDeliveryStatus}, new order status: {newDeliveryStatus}.");

			if (newDeliveryStatus == DeliveryStatus.ReadyForDelivery)
			{
				// ReadyForDelivery is handled only from a new status or CookingCompleted. From any
				// other status it falls through to the transition table below, which has no
				// ReadyForDelivery case and so throws.
				if (currentDeliveryStatus.IsFrontNewStatus() ||
				    currentDeliveryStatus == Data.Brd.DeliveryStatus.CookingCompleted)
				{
					PrepareDeliveryForSending(order, paymentTimeOption);
				    return;
				}
			}

			if (newDeliveryStatus == DeliveryStatus.OnWay)
			{
				if (currentDeliveryStatus.IsFrontNewStatus() || currentDeliveryStatus.IsFrontWaitingStatus())
				{
					// Preparation (printing and, with OnPrepare, the front's preparation) runs
					// only for a new status or CookingCompleted. Other waiting statuses go
					// straight to payment and sending.
					if (currentDeliveryStatus.IsFrontNewStatus() ||
					    currentDeliveryStatus == Data.Brd.DeliveryStatus.CookingCompleted)
					{
						PrepareDeliveryForSending(order, paymentTimeOption);
					}

					try
					{
						// Payment here runs only with the OnSending option and only while the
						// order is not yet closed, so an order already paid and closed is not paid
						// again.
						if (paymentTimeOption == DeliveryPaymentTimeOption.OnSending &&
						    order.Status != OrderStatus.Closed)
						{
							PluginContext.Operations.PayOrder(order, false, PluginContext.Operations.GetCredentials(), null);
						}
					}
					catch (Exception)
					{
						log.Error("Error on paying order before order send.");
						// Rethrowing stops the method before SendDelivery, so a failed payment
						// never sends the order.
						throw;
					}

					SendDelivery(order);
					return;
				}
			}

			// The session is created before the transition check. In the unchanged cases it
			// receives no edits but is still submitted, so the front is notified and the order is
			// uploaded again.
			var editSession = PluginContext.Operations.CreateEditSession();

			if (currentDeliveryStatus == Data.Brd.DeliveryStatus.OnWay &&
			    newDeliveryStatus == DeliveryStatus.Delivered)
			{
				// Marking as delivered needs the actual delivery time. Without it the order is
				// rejected with DeliveryDateNotSpecified and nothing is submitted.
				if (request.DeliveryDate == null)
				{
					var developerMessage = $"Delivery date was not specified while order was marked as delivered: [OrderId: {request.OrderId}].";
					throw new OrderValidationException(
						request.OrderId,
						ErrorCode.DeliveryDateNotSpecified,
						developerMessage,
						TransportLocalResources.DeliveryDateNotSpecified);
				}
				editSession.SetDeliveryDelivered(order);
				editSession.ChangeDeliveryActualDeliverTime(request.DeliveryDate.Value, order);
			}
			else if (currentDeliveryStatus == Data.Brd.DeliveryStatus.Delivered &&
			         newDeliveryStatus == DeliveryStatus.OnWay)
			{
				// #71604 При возврате статуса "доставляется", очищать фактическое время доставки
				editSession.SetDeliveryUndelivered(order);
				editSession.ChangeDeliveryActualDeliverTime(null, order);
			}
			else if (currentDeliveryStatus == Data.Brd.DeliveryStatus.OnWay &&
			         newDeliveryStatus == DeliveryStatus.OnWay)
			{
				// Статус не изменился
			}
			else if (currentDeliveryStatus == Data.Brd.DeliveryStatus.Delivered &&
			         newDeliveryStatus == DeliveryStatus.Delivered)
			{
				// Статус не изменился
			}
			else if (currentDeliveryStatus.IsFrontNewStatus() &&
			         newDeliveryStatus == DeliveryStatus.New)
			{
				// Передан пустой статус "без статуса"
			}
			else
			{
				// Any pair not matched above ends here. An example is ReadyForDelivery requested
				// from a status that did not take the preparation path. This exception, like the
				// others, also triggers the problem mark in Process.
				throw new OrderValidationException(
					request.OrderId,
					ErrorCode.OrderStatusChangedInIikoFront,
					$"Can not update order, order status was changed at the restaurant checkout: [OrderId: {request.OrderId}].",
					TransportLocalResources.OrderStatusChangedInFront);
			}

			var credentials = PluginContext.Operations.GetCredentials();
			PluginContext.Operations.SubmitChanges(editSession, credentials);

			PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(order.Number,
				order.ExpectedDeliverTime);

			log.LogSumAndDiscounts(order, "after UpdateDeliveryStatusProcessor");
			// The upload is queued only after the submit and the front notification have
			// succeeded, and it uses the command's correlation id.
			MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
		}

		private static void SendDelivery(IDeliveryOrder order)
		{
			var credentials = PluginContext.Operations.GetCredentials();
			// Sending uses freshly fetched credentials and no edit session, so this path bypasses
			// the submit at the end of Update.
			PluginContext.Operations.SendDelivery(order, credentials);
		}

		/// <summary>
		/// Подготовка заказа к отправке (печать чеков и, если это настроено в настройках кассы, формирование счета для клиента)
		/// </summary>
		/// <param name="order">заказ</param>
		/// <param name="deliveryPaymentTimeOption">Время оплаты доставки</param>
		private static void PrepareDeliveryForSending(IDeliveryOrder order, DeliveryPaymentTimeOption deliveryPaymentTimeOption)
		{
			var credentials = PluginContext.Operations.GetCredentials();

			PrintOrderItemsIfNeed(order, credentials);

			// With OnPrepare, the front's preparation also runs here. With OnSending, only
			// printing happens here, and payment is left to the OnWay branch of Update.
			if (deliveryPaymentTimeOption == DeliveryPaymentTimeOption.OnPrepare)
			{
				PluginContext.Operations.PrepareDeliveryForSending(order, credentials, false);
			}
		}

		private static void PrintOrderItemsIfNeed(IDeliveryOrder order, ICredentials credentials)
		{
			bool needToPrint(IOrderRootItem item)
			{
				// An item is pending while it is not deleted and has no PrintTime. If every item
				// is deleted or already printed, nothing is printed.
				return !item.Deleted && !item.PrintTime.HasValue;
			}

			if (order.Items.Any(needToPrint))
			{
				// When a print is triggered, the list passed in contains every cooking item, not
				// only the pending ones.
				PluginContext.Operations.PrintOrderItems(order, order.Items.OfType<IOrderCookingItem>().ToList(), credentials);
			}
		}

		/// <summary>
		/// Сохранить проблему про обновление статуса доставки
		/// </summary>
		/// <param name="orderId">id заказа</param>
		/// <param name="log">лог</param>
		private void SetSavingStatusProblem(Guid orderId, CommandContextLogger log)
		{
			if (log == null) throw new ArgumentNullException(nameof(log));

			// Problem marking goes through its own edit session. Failures are logged as errors and
			// swallowed so the exception from Update is the one rethrown.
			try
			{
				var deliveryOrder = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
				var credentials = PluginContext.Operations.GetCredentials();

				var editSession = PluginContext.Operations.CreateEditSession();
				editSession.ChangeDeliveryProblemStatus(true, deliveryOrder);
				editSession.ChangeDeliveryProblemComment(TransportLocalResources.ProblemUpdateDeliveryStatus, deliveryOrder);

				PluginContext.Operations.SubmitChanges(editSession, credentials);
			}
			catch (Exception ex)
			{
				log.Error($"Can not save problem about update delivery status: [Exception: {ex}].");
			}
		}
	}
}
