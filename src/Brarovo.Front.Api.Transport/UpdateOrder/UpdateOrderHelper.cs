using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using System;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	public static class UpdateOrderHelper
	{
		/// <summary>
		/// Выгружает обновление брони, если бронь с внешним идентификатором reserveId существует 
		/// и заказ является банкетным
		/// </summary>
		/// <param name="queueManager"><see cref="IMessagesQueueManager"/></param>
		/// <param name="operationService"><see cref="IOperationService"/></param>
		/// <param name="reserveId">Внешний идентификатор брони</param>
		/// <param name="order">заказ</param>
		/// <param name="log">Лог</param>
		public static void UploadUpdateIfBanquet(this IMessagesQueueManager queueManager, IOperationService operationService,
			Guid? reserveId, IOrder order, CommandContextLogger log)
		{
			// Nothing is uploaded without a reserve id, or for an order that is not a banquet.
			if (reserveId.HasValue == false || order.IsBanquetOrder == false)
				return;

			// The reserve is looked up by its external id. If none exists, nothing is uploaded or
			// logged.
			var reserve = operationService.TryGetReserveByExternalId(reserveId.Value);

			if (reserve != null)
			{
				log.Info($"Force reserve {reserve.Id} ({reserve.ExternalId}) update.");
				queueManager.UploadReserveUpdate(reserve, log.CorrelationId);
			}
		}
	}
}
