/*
 * Runs a full order update inside a continuous operation. It loads the delivery order by the
 * request's order id and hands it to the update service. An error code in the result, or any
 * caught exception, becomes an error object. After the try block the outcome is uploaded once to
 * the messages queue, with the updated transport order if one was produced, the error, the
 * request's update id and the correlation id. Start and finish are logged with the route and
 * correlation id.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate
{
    using System;
    using global::iikoTransport.Logging;
    using global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder;
    using Exceptions;
    using Extensions;
    using Transport.MessagesQueue;
    using ILog = global::iikoTransport.Logging.ILog;

    public class FullOrderUpdateProcessor
    {
        private readonly IMessagesQueueManager messagesQueueManager;
        private readonly UpdateService updateService = new UpdateService();
        private readonly ILog log = Infrastructure.PluginContextEx.Log;

        public FullOrderUpdateProcessor(IMessagesQueueManager messagesQueueManager)
        {
            this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
        }

        /// <summary>
        /// No exception from the lookup or the update leaves this method. Validation and not-found
        /// failures are logged at info level, and anything else is logged as an error and reported
        /// as an internal server error.
        /// </summary>
        public void Process(FullOrderUpdateRequest request, string route, Guid correlationId)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            log.Info($"Start processing {route} [CorrelationId: {correlationId}, OrderId: {request.Order?.Id}].");
            FullOrderUpdateResult result = null;
            FullOrderUpdateError error = null;
            try
            {
                PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(operationService =>
                {
                    // A missing order is raised as an OrderValidationException with OrderNotFound,
                    // so the first catch handles it. A request whose Order is null fails here
                    // instead and ends in the general catch.
                    var order = operationService.TryGetDeliveryOrderById(request.Order.Id)
                        ?? throw new OrderValidationException(request.Order.Id, ErrorCode.OrderNotFound, $"Order was not found: {request.Order.Id}.",
                            Localization.Resources.TransportLocalResources.OrderNotFound);
                    result = updateService.FullOrderUpdate(operationService, request, order);
                });
                // The lambda assigns result. An update that returns an error code without throwing
                // is still reported as an error, and its TransportOrder is uploaded with it.
                if (result.ErrorCode.HasValue)
                    error = OrderErrorInfoFactory.CreateFullOrderUpdateError(result);
            }
            catch (OrderValidationException e)
            {
                log.Info($"Full order update failed validation: {e.Message}");
                error = OrderErrorInfoFactory.CreateFullOrderUpdateError(e);
            }
            catch (EntityNotFoundException e)
            {
                log.Info($"Full order update failed, entity not found: {e.Message}");
                error = OrderErrorInfoFactory.CreateFullOrderUpdateError(e);
            }
            catch (Exception e)
            {
                log.Error("Full order update failed", e);
                error = OrderErrorInfoFactory.CreateInternalServerError(e);
            }

            // result is null when the lambda threw before assigning it, so no transport order is
            // sent in that case.
            messagesQueueManager.UploadFullOrderUpdateResult(result?.TransportOrder, error, request.UpdateId, correlationId);
            log.Info($"Finish processing {route} [CorrelationId: {correlationId}, Error: {error?.Code}].");
        }
    }
}
