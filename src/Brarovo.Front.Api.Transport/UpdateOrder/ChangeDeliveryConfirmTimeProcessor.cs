/*
 * Sets a delivery order's confirm time from the request, then uploads the delivery order to the
 * message queue under the request's correlation id. The order is loaded with
 * GetRequiredDeliveryOrder and passed, together with the current credentials, to
 * ChangeDeliveryConfirmTime. Null arguments are rejected both in Process and again in
 * ChangeConfirmTime.
 */
using System;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	public sealed class ChangeDeliveryConfirmTimeProcessor : CommandProcessor<ChangeDeliveryConfirmTimeRequest>
	{
		public ChangeDeliveryConfirmTimeProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		protected override void Process(ChangeDeliveryConfirmTimeRequest request, CommandContextLogger log)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (log == null)
				throw new ArgumentNullException(nameof(log));

			ChangeConfirmTime(request, log);
		}


		private void ChangeConfirmTime(ChangeDeliveryConfirmTimeRequest request, CommandContextLogger log)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (log == null)
				throw new ArgumentNullException(nameof(log));

			var order = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			var credentials = PluginContext.Operations.GetCredentials();
			PluginContext.Operations.ChangeDeliveryConfirmTime(request.ConfirmTime, order, credentials);

			// The upload runs only if ChangeDeliveryConfirmTime returned without throwing.
			MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
		}
	}
}
