using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;

using iikoTransport.OrdersService.Contracts.Front.Incoming;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	public partial class PrintDeliveryBillProcessor
	{
		/// <summary>
		/// Печать счёта доставки: сначала печатаются ещё не напечатанные блюда, затем сам счёт
		/// </summary>
		/// <param name="request">запрос</param>
		/// <param name="log">информация о команде</param>
		private static void PrintDeliveryBill(PrintDeliveryBillRequest request, CommandContextLogger log)
		{
			var order = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			var credentials = PluginContext.Operations.GetCredentials();

			// Order matters: unprinted items are sent before the bill, and the bill is printed
			// only if that call returns without throwing.
			PrintOrderItemsIfNeed(order, credentials);
			PluginContext.Operations.PrintDeliveryBill(order, credentials);

			log.Info($"Delivery bill printed [OrderId: {request.OrderId}, Number: {order.Number}].");
		}
	}
}
