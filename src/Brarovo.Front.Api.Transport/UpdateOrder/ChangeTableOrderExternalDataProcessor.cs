/*
 * Applies the request's external data key/value pairs to a table order. The work runs inside
 * ExecuteContinuousOperationWithCorrectErrorHandling, with one edit session that is submitted once
 * at the end. A missing order and a closed order each raise EntityNotFoundException, with
 * OrderNotFound and IncorrectOrderStatus respectively. For each key, a value equal to the stored
 * one is skipped, an existing value is deleted, and a non-blank new value is added, so a blank
 * value just removes the key. No message-queue upload follows.
 */
using System;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	public sealed class ChangeTableOrderExternalDataProcessor : CommandProcessor<ChangeExternalDataRequest>
	{
		public ChangeTableOrderExternalDataProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		protected override void Process(ChangeExternalDataRequest request, CommandContextLogger log)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (log == null)
				throw new ArgumentNullException(nameof(log));

			log.Info($"Processing changing of table order external data with id = {request.OrderId}");

			ChangeExternalData(request, log);
		}

		private void ChangeExternalData(ChangeExternalDataRequest request, CommandContextLogger log)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (log == null)
				throw new ArgumentNullException(nameof(log));

			PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(operationService =>
			{
                // When GetOrderById yields null, the check below logs it and throws
                // EntityNotFoundException with ErrorCode.OrderNotFound.
                var order = operationService.GetOrderById(request.OrderId);
			    if (order == null)
				{
					log.Error($"Order with {request.OrderId} was not found");
					throw new EntityNotFoundException(typeof(IOrder), request.OrderId, ErrorCode.OrderNotFound);
				}
				if (order.Status == Data.Orders.OrderStatus.Closed)
				{
					log.Error($"Order id: {request.OrderId} - cannot change data on closed order");
					throw new EntityNotFoundException(typeof(IOrder), request.OrderId, ErrorCode.IncorrectOrderStatus);
				}
				var credentials = operationService.GetCredentials();
				var editSession = operationService.CreateEditSession();
			    // Example with a stored a="1". A request a="2" deletes the old value and adds "2".
			    // A request a="1" is skipped. A blank a deletes only. A new key b="" with nothing
			    // stored leaves the session unchanged.
			    foreach (var item in request.ExternalData)
			    {
			        var foundValue = operationService.TryGetOrderExternalDataByKey(order, item.Key);

			        if (foundValue == item.Value)
				        continue; //Contract is not changing

			        if (foundValue != null)
			            editSession.DeleteOrderExternalData(item.Key, order);

			        if (!string.IsNullOrWhiteSpace(item.Value))
			            editSession.AddOrderExternalData(item.Key, new ExternalDataItem(item.Value, item.IsPublic), order);
			    }

			    // If every item matched or was blank with nothing stored, nothing is submitted and
			    // nothing is logged.
			    if (editSession.HasChanges)
				{
					operationService.SubmitChanges(editSession, credentials);
					log.Info($"ExternalData of table order with id={order.Id} was changed");
				}
            });
        }
	}
}
