/*
 * Cancels a table order in this order: reverse it if closed, remove its payments, cancel a pending
 * bill, print the removal of already printed items, and delete the order. It then notifies the
 * front with the order's table numbers and uploads the order to the message queue. The order is
 * reloaded after each changing step, and orderId is replaced after a storno because the reversed
 * order has its own id. Exception handling follows the delivery cancel processor: three exception
 * types pass through and all others become CancelOrderCommonException.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Exceptions;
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
	public sealed class CancelTableOrderProcessor : CommandProcessor<CancelTableOrderRequest>
	{
		private readonly OrderConverter orderConverter = new OrderConverter();

		public CancelTableOrderProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		protected override void Process(CancelTableOrderRequest request, CommandContextLogger log)
		{
			// A null request or log is not checked here. CancelTableOrder throws
			// ArgumentNullException for it, and the general catch below rethrows that as
			// CancelOrderCommonException.
			try
			{
				CancelTableOrder(request, log);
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

		private void CancelTableOrder(CancelTableOrderRequest request, CommandContextLogger log)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (log == null)
				throw new ArgumentNullException(nameof(log));

			var orderId = request.OrderId;
			var order = PluginContext.Operations.GetRequiredOrder(orderId);
			var credentials = PluginContext.Operations.GetCredentials();

			if (order.Status == OrderStatus.Closed)
			{
				// Передаваемый айдишник станет невалидным после выполнения StornoOrder, поэтому его обязательно нужно перезаписать!
				orderId = PluginContext.Operations.StornoOrder(order, credentials).Id;
				order = PluginContext.Operations.GetRequiredOrder(orderId);
			}
			// Payments are removed before the bill check. DeletePayments returns the reloaded
			// order, so the Bill status test sees the state after payment removal.
			if (order.Payments.Any())
				order = DeletePayments(order, credentials, log);
			// A bill left open is cancelled, and the order is reloaded by orderId, which holds the
			// reversed order's id after a storno.
			if (order.Status == OrderStatus.Bill)
			{
				PluginContext.Operations.CancelBill(order, credentials);
				order = PluginContext.Operations.GetRequiredOrder(orderId);
			}

			// Печать отмены стоит выполнять в последнюю очередь, чтобы гарантировать корректность печати:
			// если у заказа уже были напечатанные позиции, то печатается их удаление.
			// Иначе может получиться, что заказ подписчика не будет содержать уже напечатанные позиции силя сбоев в интеграции или чего ещё. 
			var printedItems = order.Items
				.Where(item => item.PrintTime.HasValue && !item.Deleted)
				.ToArray();
			if (printedItems.Length > 0)
			{
				var removalType = CashServerEntityHelper.GetRemovalType(request.RemovalTypeId);

				var discardUser = request.UserIdForWriteoff != null &&
				                  removalType.WriteoffType.HasFlag(WriteoffType.User)
					? PluginContext.Operations.GetUserById(request.UserIdForWriteoff.Value)
					: null;

				var writeoffOptions = CashServerEntityHelper.GetWriteoffOptions(removalType, discardUser);

				// Used only when the request carries no removal comment of its own.
				var comment = request.RemovalComment ?? "Table order cancelled.";
				PluginContext.Operations.DeletePrintedOrderItems(comment, writeoffOptions, order, printedItems, credentials);
				order = PluginContext.Operations.GetRequiredOrder(order.Id);
			}

			// Deletion is the last change made to the order. Nothing after it loads the order
			// again.
			PluginContext.Operations.DeleteOrder(order, credentials);

			// The table numbers are read from the order instance loaded before DeleteOrder.
			var tableNumbers = order.Tables.Select(table => table.Number).ToArray();

			PluginContextEx.OrderOperationsNotifier.PostCancelOrderNotificationToFront(order.Number, tableNumbers);
			// Unlike the delivery cancel, which uploads by id, this upload passes the order object
			// itself.
			MessagesQueueManager.UploadTableOrderUpdate(order, log.CorrelationId);
		}

		/// <summary>
		/// Opens a new edit session to remove payments and submits it only when changes were
		/// recorded. It returns the order reloaded by id.
		/// </summary>
		private IOrder DeletePayments(IOrder order, ICredentials credentials, CommandContextLogger log)
		{
			var editSession = PluginContext.Operations.CreateEditSession();
			order = orderConverter.DeletePayments<IOrder>(PluginContext.Operations, editSession, order, credentials);
			if (editSession.HasChanges)
			{
				PluginContext.Operations.SubmitChanges(editSession, credentials);
			}

			return PluginContext.Operations.GetRequiredOrder(order.Id);
		}
	}
}
