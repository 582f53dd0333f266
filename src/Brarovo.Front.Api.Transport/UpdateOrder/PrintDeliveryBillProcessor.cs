/*
 * Handles the print-delivery-bill command. Process checks its arguments, logs the start, hands the
 * work to PrintDeliveryBill and logs the finish. If anything throws, it logs a warning with the
 * request serialized to JSON and rethrows, so the command still fails. PrintOrderItemsIfNeed sends
 * the order's cooking items to print, but only when at least one root item is neither deleted nor
 * printed yet.
 */
using System;
using System.Linq;

using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Priority;

using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.Utils;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	public partial class PrintDeliveryBillProcessor : CommandProcessor<PrintDeliveryBillRequest>
	{
		public PrintDeliveryBillProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		/// <summary>
		/// Процесс обработки команды PrintDeliveryBill
		/// </summary>
		/// <param name="request">запрос</param>
		/// <param name="log">информация о команде</param>
		protected override void Process(PrintDeliveryBillRequest request, CommandContextLogger log)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (log == null) throw new ArgumentNullException(nameof(log));

			log.Info($"Start printing delivery bill [OrderId: {request.OrderId}].");

			try
			{
				PrintDeliveryBill(request, log);
			}
			catch (Exception exception)
			{
				log.Warn(
					$"Failed to print delivery bill: [Request: {request.ToJson()}, Exception: {exception}].");
				// Rethrowing after the warning lets the command infrastructure see the failure.
				// The finish message below is written only on success.
				throw;
			}

			log.Info($"Finish printing delivery bill [OrderId: {request.OrderId}].");
		}

		private static void PrintOrderItemsIfNeed(IDeliveryOrder order, ICredentials credentials)
		{
			bool needToPrint(IOrderRootItem item)
			{
				// An item counts as pending only while it is not deleted and has no PrintTime. An
				// order whose items are all printed or deleted triggers no print at all.
				return !item.Deleted && !item.PrintTime.HasValue;
			}

			if (order.Items.Any(needToPrint))
			{
				// When printing happens, the list holds every cooking item, printed or not, and
				// not just the pending ones.
				PluginContext.Operations.PrintOrderItems(order, order.Items.OfType<IOrderCookingItem>().ToList(),
					credentials);
			}
		}
	}
}
