/*
 * Cancels a delivery order step by step through the plugin's operations service, then notifies the
 * front and uploads the changed order to the message queue. After each call that changes the
 * order, it is loaded again with GetRequiredDeliveryOrder, so each later step works on the order
 * as the previous step left it. When a closed order is reversed, orderId is replaced with the
 * reversed order's id. Process lets in-use, transport and cloud-client exceptions through
 * unchanged and turns any other failure into a CancelOrderCommonException that carries only the
 * message.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using static Brarovo.Front.Api.Transport.Infrastructure.PluginContextEx;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.OrderProcessing;
using Brarovo.Front.Api.Transport.Extensions;
using iikoTransport.Common.Contracts;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.OrdersService.Contracts.Front.Outcoming.Exceptions;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	public sealed class CancelDeliveryOrderProcessor : CommandProcessor<CancelOrderRequest>
	{
		/// <summary>
		/// Used only by DeletePayments to strip the order's payments inside an edit session.
		/// </summary>
		private readonly OrderConverter orderConverter = new OrderConverter();

		public CancelDeliveryOrderProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		protected override void Process(CancelOrderRequest request, CommandContextLogger log)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (log == null)
				throw new ArgumentNullException(nameof(log));

			// These three exception types are rethrown as they are. Every other exception,
			// including the plain Exception thrown for an unknown cancel cause, becomes a
			// CancelOrderCommonException built from the message alone, without the original
			// exception attached.
			try
			{
				CancelDeliveryOrder(request, log);
			}
			catch (EntityAlreadyInUseException)
			{
				throw;
			}
			catch (TransportException)
			{
				throw;
			}
			catch (CloudApi.Client.CloudApiClientException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new CancelOrderCommonException(ex.Message);
			}
		}

		private void CancelDeliveryOrder(CancelOrderRequest request, CommandContextLogger log)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (log == null)
				throw new ArgumentNullException(nameof(log));

			var orderId = request.OrderId;
			var order = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
			GetDeliveryCancelCause(request); // an unknown cause must fail before payments or items are touched
			var credentials = PluginContext.Operations.GetCredentials();
			// Sending is cancelled only for a billed, prepaid delivery whose delivery status is
			// one of the three states checked in IsCancelSendAllowed. The order is reloaded
			// afterwards so the status checks below see the result of CancelSend.
			if (IsCancelSendAllowed(order))
			{
				PluginContext.Operations.CancelSend(order, credentials);
				order = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
			}
			// A closed order is reversed before payments are read, so the payments checked next
			// belong to the order loaded under the new id.
			if (order.Status == OrderStatus.Closed)
			{
				// Передаваемый айдишник станет невалидным после выполнения StornoOrder, поэтому его обязательно нужно перезаписать!
				orderId = PluginContext.Operations.StornoOrder(order, credentials).Id;
				order = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
			}
			// DeletePayments returns a freshly loaded order, so later steps see the order without
			// its payments.
			var hasPayments = order.Payments.Any();
			if (hasPayments)
				order = DeletePayments(order, credentials, log);

			// For a moved delivery the moved order id is attached to this order, with null passed
			// for the other three values. The reload uses orderId, which after a storno is the
			// reversed order's id.
			if (request.MovedOrderId != null)
			{
				PluginContext.Operations.ChangeDeliveryMoveIds(
					request.MovedOrderId,
					null,
					null,
					null,
					order,
					credentials
				);
				order = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
			}

			// Печать отмены стоит выполнять в последнюю очередь, чтобы гарантировать корректность печати:
			// если у заказа уже были напечатанные позиции, то печатается их удаление.
			// Иначе может получиться, что заказ подписчика не будет содержать уже напечатанные позиции силя сбоев в интеграции или чего ещё. 
			var printedItems = order.Items
				.Where(item => item.PrintTime.HasValue && !item.Deleted)
				.ToArray();
			// Only items that have a print time and are not already deleted count. If there are
			// none, no removal type is looked up and no removal is printed.
			if (printedItems.Length > 0)
			{
				var removalType = CashServerEntityHelper.GetRemovalType(request.RemovalTypeId);

				// A write-off user is loaded only when the request names one and the removal
				// type's flags include WriteoffType.User. For example, a UserIdForWriteoff paired
				// with a removal type lacking that flag still passes null to GetWriteoffOptions.
				var discardUser = request.UserIdForWriteoff != null &&
				                  removalType.WriteoffType.HasFlag(WriteoffType.User)
					? PluginContext.Operations.GetUserById(request.UserIdForWriteoff.Value)
					: null;

				var writeoffOptions = CashServerEntityHelper.GetWriteoffOptions(removalType, discardUser);

				// Without an explicit removal comment, a moved delivery gets "Delivery moved." and
				// a plain cancel gets "Delivery cancelled.".
				var comment = request.RemovalComment ??
				              (request.MovedOrderId != null
					              ? "Delivery moved."
					              : "Delivery cancelled.");

				PluginContext.Operations.DeletePrintedOrderItems(comment, writeoffOptions, order, printedItems, credentials);
				order = PluginContext.Operations.GetRequiredDeliveryOrder(order.Id);
			}

			// The cause is looked up a second time rather than kept from the first call. With no
			// CancelCauseId, both calls return the first configured cause.
			var deliveryCancelCause = GetDeliveryCancelCause(request);

			// A moved delivery without its own comment gets one that names the new order id. A
			// plain cancel without a comment passes null.
			var cancelComment = request.CancelComment ??
			              (request.MovedOrderId != null
				              ? $"Delivery moved, new id: {request.MovedOrderId}."
				              : null);
			PluginContext.Operations.CancelNewDelivery(order, deliveryCancelCause, cancelComment, credentials);

			// The notification and the upload run only after CancelNewDelivery returns. The upload
			// uses orderId, which is the reversed order's id when the order had been closed.
			PluginContextEx.OrderOperationsNotifier.PostCancelDeliveryOrderNotificationToFront(order.Number, order.ExpectedDeliverTime);
			MessagesQueueManager.UploadDeliveryOrderUpdate(orderId, log.CorrelationId);
		}

		/// <summary>
		/// Returns true only when all four conditions hold: Bill status, one of the three delivery
		/// statuses, the DeliveryOrder service type, and host settings set to PaidBeforeDelivery.
		/// Because &amp;&amp; short-circuits, the host settings are fetched only if the first three
		/// checks pass.
		/// </summary>
		private static bool IsCancelSendAllowed(IDeliveryOrder order)
		{
			bool IsDeliveryStatusAllowed()
			{
				return order.DeliveryStatus == DeliveryStatus.NotSent ||
				       order.DeliveryStatus == DeliveryStatus.SendingNotCompleted ||
				       order.DeliveryStatus == DeliveryStatus.NotConfirmedSent;
			}

			DeliveryPaymentTimeOption GetDeliveryPaymentTimeOption()
			{
				return PluginContext.Operations.GetHostDeliverySettings().DeliveryPaymentTimeOption;
			}

			return order.Status == OrderStatus.Bill &&
                   IsDeliveryStatusAllowed() &&
                   order.OrderType.OrderServiceType == OrderServiceTypes.DeliveryOrder &&
                   GetDeliveryPaymentTimeOption() == DeliveryPaymentTimeOption.PaidBeforeDelivery;
        }

		/// <summary>
		/// Removes the payments in a new edit session and submits it only if the converter recorded
		/// changes. It then returns the order reloaded by id, so callers work with the stored
		/// state.
		/// </summary>
		private IDeliveryOrder DeletePayments(IDeliveryOrder order, ICredentials credentials, CommandContextLogger log)
		{
			var editSession = PluginContext.Operations.CreateEditSession();
			order = orderConverter.DeletePayments<IDeliveryOrder>(PluginContext.Operations, editSession, order, credentials);
			if (editSession.HasChanges)
			{
				PluginContext.Operations.SubmitChanges(editSession, credentials);
			}

			return PluginContext.Operations.GetRequiredDeliveryOrder(order.Id);
		}

		/// <summary>
		/// With no CancelCauseId, the first entry of GetDeliveryCancelCauses is used, and First
		/// throws if that list is empty. An id that TryGetDeliveryCancelCauseById cannot resolve
		/// raises a plain Exception, which Process wraps as CancelOrderCommonException.
		/// </summary>
		private static IDeliveryCancelCause GetDeliveryCancelCause(CancelOrderRequest request)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));

			if (!request.CancelCauseId.HasValue)
			{
				return PluginContext.Operations.GetDeliveryCancelCauses().First();
			}

			IDeliveryCancelCause cancelCause = PluginContext.Operations.TryGetDeliveryCancelCauseById(request.CancelCauseId.Value);

			if (cancelCause == null)
			{
				throw new Exception($"DeliveryCancelCause with id {request.CancelCauseId.Value} not found!");
			}

			return cancelCause;
		}
	}
}
