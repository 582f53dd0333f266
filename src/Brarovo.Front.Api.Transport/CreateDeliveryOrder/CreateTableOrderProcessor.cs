/*
 * Handles an incoming table-order command in the same sequence as reserve creation: validate,
 * convert through OrderConverter, log, upload the order update, then notify the front with the
 * order number and its table numbers. OrderErrorInfoFactory maps each failure to a validation,
 * not-found or internal-server error, which is uploaded with the correlation id and rethrown.
 */
#region

using System;
using System.Linq;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder.Validation;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using static Brarovo.Front.Api.Transport.Infrastructure.PluginContextEx;
using Brarovo.Front.Api.Transport.MessagesQueue;

#endregion

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    public sealed class CreateTableOrderProcessor : CommandProcessor<CreateTableOrderRequest>
    {
        private readonly OrderConverter converter = new OrderConverter();

        public CreateTableOrderProcessor(IMessagesQueueManager messagesQueueManager)
                : base(messagesQueueManager)
        {
        }

        protected override void Process(CreateTableOrderRequest request, CommandContextLogger log)
        {
            // The null check sits outside the try block, so a missing request goes straight to the
            // caller and no error record is uploaded.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var externalId = request.ExternalId;
            log.Info($"Start converting order {externalId}.");

            try
            {
                OrderRequestValidator.Validate(request);

                log.Info($"Order request {externalId} validated.");

                var order = converter.Convert(request);

                // ExternalId comes from the request, while Id and Number come from the created
                // order, so the log ties the two together.
                log.Info(
                        $"Order {order.Id} created. ExternalId: {request.ExternalId}, " +
                        $"Number: {order.Number}, Sum: {order.ResultSum:F2}.");

                MessagesQueueManager.UploadTableOrderUpdate(order, log.CorrelationId);

                var tableNumbers = order.Tables.Select(table => table.Number).ToArray();
                // This runs only after the upload succeeded; any exception from the upload lands
                // in the general catch.
                OrderOperationsNotifier.PostCreateOrderNotificationToFront(order.Number, tableNumbers);
            }
            catch (OrderValidationException ex)
            {
                log.Info($"Can not create order {externalId} due to validation error: {ex.Message}.");
                var errorInfo = OrderErrorInfoFactory.Create(ex);
                MessagesQueueManager.UploadTableOrderError(errorInfo, log.CorrelationId);
                throw;
            }
            catch (EntityNotFoundException ex)
            {
                log.Info($"Can not create order {externalId}: {ex.Message}.");
                var errorInfo = OrderErrorInfoFactory.Create(ex, externalId);
                MessagesQueueManager.UploadTableOrderError(errorInfo, log.CorrelationId);
                throw;
            }
            catch (Exception ex)
            {
                log.Info($"Can not create order {externalId}: {ex}.");
                var errorInfo = OrderErrorInfoFactory.CreateInternalServerError(ex, externalId);
                MessagesQueueManager.UploadTableOrderError(errorInfo, log.CorrelationId);
                throw;
            }
        }
    }
}
