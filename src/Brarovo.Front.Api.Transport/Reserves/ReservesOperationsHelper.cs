using System;
using System.Linq;

using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Transport.Infrastructure;

namespace Brarovo.Front.Api.Transport.Reserves
{
	internal static class ReservesOperationsHelper
	{
		/// <summary>
		/// Посылает в Front уведомление о том, что резерв/банкет был обновлен.
		/// </summary>
		public static void PostReserveChangedNotificationToFront(IReserve reserve)
		{
			// Table numbers are collected before branching so both notifications get the same
			// list; a reserve with no tables sends an empty array.
			var tables = reserve.Tables.Select(table => table.Number).ToArray();
			// A banquet without an order falls back to the plain reserve notification, which
			// carries no order number.
			if (reserve.IsBanquet && reserve.Order != null)
			{
				PluginContextEx.OrderOperationsNotifier.PostChangeBanquetNotificationToFront(reserve.Order.Number, reserve.EstimatedStartTime, tables);
			}
			else
			{
				PluginContextEx.OrderOperationsNotifier.PostChangeReserveNotificationToFront(reserve.EstimatedStartTime, tables);
			}
		}

		/// <summary>
		/// Выполняет проверку того, что резерв/банкет находится в статусе 'Новый', иначе выбрасывает исключение.
		/// </summary>
		public static void ValidateOnlyNewReserveOperation(IReserve reserve)
		{
			// Any status other than New throws, so callers can rely on the reserve being New once
			// this returns.
			var isReserveNew = reserve.Status == ReserveStatus.New;
			if (!isReserveNew)
			{
				throw new InvalidOperationException($"Unable to change order items for banquet in status {reserve.Status}.");
			}
		}

		/// <summary>
		/// Посылает в Front уведомление о том, что резерв/банкет был отменен.
		/// </summary>
		public static void PostReserveCancelNotificationToFront(IReserve reserve)
		{
			var tables = reserve.Tables.Select(table => table.Number).ToArray();
			// Same rule as the change notification: only a banquet with an order gets the banquet
			// notification.
			if (reserve.IsBanquet && reserve.Order != null)
			{
				PluginContextEx.OrderOperationsNotifier.PostCancelBanquetNotificationToFront(reserve.Order.Number, reserve.EstimatedStartTime, tables);
			}
			else
			{
				PluginContextEx.OrderOperationsNotifier.PostCancelReserveNotificationToFront(reserve.EstimatedStartTime, tables);
			}
		}
	}
}
