/*
 * Handles an incoming reserve-creation command. It validates the request, converts it into a
 * reserve through OrderConverter, logs the result, uploads the reserve update to the message queue
 * and then posts a notification to the front. The notification announces a banquet when the
 * converted reserve has an attached order, and a plain reserve otherwise. Each kind of failure is
 * mapped to an error record by ReserveErrorInfoFactory, uploaded under the log's correlation id
 * and rethrown.
 */
#region

using System;
using System.Linq;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder.Validation;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using static Brarovo.Front.Api.Transport.Infrastructure.PluginContextEx;
using Brarovo.Front.Api.Transport.MessagesQueue;

#endregion

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    public sealed class CreateReserveProcessor : CommandProcessor<CreateReserveRequest>
    {
        private readonly OrderConverter converter = new OrderConverter();

        public CreateReserveProcessor(IMessagesQueueManager messagesQueueManager)
                : base(messagesQueueManager)
        {
        }

        protected override void Process(CreateReserveRequest request, CommandContextLogger log)
        {
            // This is read before the try block, so a null request fails here and no error record
            // is uploaded.
            var reserveId = request.Id;
            log.Info($"Start converting reserve {reserveId}.");

            try
            {
                OrderRequestValidator.Validate(request);

                log.Info($"Reserve request {reserveId} validated.");

                var reserve = converter.Convert(request);

                var message = $"Reserve {reserve.Id} created.";

                // Order details are appended only for a reserve that carries an order.
                if (reserve.Order != null)
                {
                    message += $"OrderId: {reserve.Order.Id}, Number: {reserve.Order.Number}, " +
                               $"Sum: {reserve.Order.ResultSum:F2}.";
                }

                log.Info(message);

                // The update is uploaded before the front is notified. If the upload throws, no
                // notification is sent and the general catch uploads an error instead.
                MessagesQueueManager.UploadReserveUpdate(reserve, log.CorrelationId);

                var tableNumbers = reserve.Tables.Select(table => table.Number).ToArray();
                if (reserve.Order != null)
                {
                    OrderOperationsNotifier.PostCreateBanquetNotificationToFront(reserve.Order.Number, reserve.EstimatedStartTime, tableNumbers);
                }
                else
                {
                    OrderOperationsNotifier.PostCreateReserveNotificationToFront(reserve.EstimatedStartTime, tableNumbers);
                }
            }
            catch (OrderValidationException ex)
            {
                log.Info($"Can not create reserve {reserveId} due to validation error: {ex.Message}.");
                var errorInfo = ReserveErrorInfoFactory.Create(ex);
                MessagesQueueManager.UploadReserveError(errorInfo, log.CorrelationId);
                // throw; rethrows the same exception object with its original stack trace, so the
                // caller still sees the failure after the error upload.
                throw;
            }
            catch (EntityNotFoundException ex)
            {
                log.Info($"Can not create reserve {reserveId}: {ex.Message}.");
                var errorInfo = ReserveErrorInfoFactory.Create(ex, reserveId);
                MessagesQueueManager.UploadReserveError(errorInfo, log.CorrelationId);
                throw;
            }
            catch (Exception ex)
            {
                log.Info($"Can not create reserve {reserveId}: {ex}.");

                var errorInfo = ReserveErrorInfoFactory.CreateInternalServerError(ex, reserveId);
                MessagesQueueManager.UploadReserveError(errorInfo, log.CorrelationId);
                throw;
            }
        }
    }
}
