/*
 * Replaces the items of a banquet order inside one continuous operation. The reserve must be a
 * banquet in status New, and the order must be a banquet order. Both checks run before the
 * converter changes anything. Afterwards the front is notified by order number, and
 * UploadUpdateIfBanquet is called with the reserve's external id. Failures are logged with the
 * request and rethrown, and no problem marker is set.
 */
using System;

using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.Utils;

using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Framework;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Reserves;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	public sealed class ChangeBanquetOrderItemsProcessor : CommandProcessor<ChangeBanquetOrderItemsRequest>
	{
		private readonly OrderConverter converter = new OrderConverter();

		public ChangeBanquetOrderItemsProcessor(IMessagesQueueManager messagesQueueManager)
			: base(messagesQueueManager)
		{
		}

		protected override void Process(ChangeBanquetOrderItemsRequest request, CommandContextLogger log)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}

			if (log == null)
			{
				throw new ArgumentNullException(nameof(log));
			}

			PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(operationService =>
			{
				log.Info("Start changing banquet order items.");
				try
				{
					// Получаем необходимые объекты
					var reserveId = request.ReserveId;
					IReserve reserve = operationService.GetRequiredReserve(reserveId);
					// The reserve is validated before the order is loaded, so a wrong reserve
					// state fails without reading the order.
					ValidateReserveOperation(reserve);

					IOrder order = operationService.GetRequiredOrder(request.OrderId);
					ValidateOrderOperation(order);

					converter.ChangeBanquetOrderItems(request.Items, request.Combos, order);

					PluginContextEx.OrderOperationsNotifier.PostChangeOrderNotificationToFront(order.Number);

					// The add processors pass request.ReserveId here, but this one passes the
					// ExternalId of the loaded reserve.
					UpdateOrderHelper.UploadUpdateIfBanquet(MessagesQueueManager, operationService, reserve.ExternalId, order, log);
				}
				catch (Exception e)
				{
					log.Warn($"Cannot change banquet order items: [Request: {request.ToJson()}, Exception: {e}].");
					throw;
				}

				log.Info($"Finish changing banquet order items: [{nameof(request.OrderId)}: {request.OrderId}, {nameof(request.ReserveId)}: {request.ReserveId}].");
			});
		}

		private static void ValidateOrderOperation(IOrder order)
		{
			if (!order.IsBanquetOrder)
			{
				throw new InvalidOperationException("Operation allowed only for banquet orders.");
			}
		}

		/// <summary>
		/// Applies the same status rule as
		/// ReservesOperationsHelper.ValidateOnlyNewReserveOperation, but checks for a banquet
		/// first. For example, a plain reserve in status New still fails on the first check.
		/// </summary>
		private static void ValidateReserveOperation(IReserve reserve)
		{
			if (!reserve.IsBanquet)
			{
				throw new InvalidOperationException("Operation allowed only for banquets.");
			}

			var isReserveNew = reserve.Status == ReserveStatus.New;
            if (!isReserveNew) 
			{
				throw new InvalidOperationException($"Unable to change order items for banquet in status {reserve.Status}.");
            }
		}
	}
}
