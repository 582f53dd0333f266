/*
 * Handles a transport request to create a delivery order. It rejects an id that already exists,
 * validates the request to get the order type, and converts it with OrderConverter. It then
 * uploads the created order to the message queue and notifies the front. Every failure is reported
 * back through the queue as an order error tagged with the correlation id, then rethrown to the
 * CommandProcessor base.
 */
using System;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.OrdersService.Contracts.Front.Outcoming.Order;
using Brarovo.Framework.Common;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder.Validation;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using ErrorCode = Brarovo.Front.Api.Transport.Exceptions.ErrorCode;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder {

    /// <summary>
    /// Обработчик запроса от транспорта на создание доставки.
    /// </summary>
    public sealed class CreateDeliveryOrderProcessor : CommandProcessor<CreateOrderRequest> {

        /// <summary>
        /// One converter per processor instance, reused for each request.
        /// </summary>
        private readonly OrderConverter converter = new OrderConverter();

        public CreateDeliveryOrderProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager) {}

        protected override void Process(CreateOrderRequest request, CommandContextLogger log) {

            var requestOrderId = request.Id;
            var deliveryId = request.DeliveryId;

            try {
                LogBeforeSave(request, log);
                
                // The duplicate check comes before validation and conversion so an existing id is
                // never converted again. It is reported as a validation error with the
                // duplicate-id code.
                if (PluginContext.Operations.TryGetDeliveryOrderById(requestOrderId) != null) {
                    throw new OrderValidationException(requestOrderId, ErrorCode.OrderDuplicateId,
                        $"Order already exists: {requestOrderId}.", Localization.Resources.TransportLocalResources.OrderAlreadyExists);
                }

                // Validation runs before conversion, and the order type it returns is fed into the
                // converter.
                var orderType = OrderRequestValidator.Validate(request, true, log.Info);
                var (deliveryOrder, executionDuration) = converter.Convert(request, orderType);

                LogAfterSave(deliveryOrder, log);
                // Execution data carries the order's creation time and the conversion duration
                // measured by the converter.
                var executionData = new ExecutionData(deliveryOrder.CreateTime, executionDuration, CommandType.CreateOrder);
                MessagesQueueManager.UploadOrderCreate(deliveryOrder, log.CorrelationId, executionData);
                PluginContextEx.OrderOperationsNotifier.PostCreateDeliveryOrderNotificationToFront(deliveryOrder.Number, deliveryOrder.ExpectedDeliverTime);
            } catch (OrderValidationException exception) {
                log.Info($"Can not create delivery order {requestOrderId} / {deliveryId} due to validation error: {exception.Message}.");
                var orderErrorInfo = OrderErrorInfoFactory.Create(exception);
                
                MessagesQueueManager.UploadOrderError(orderErrorInfo, log.CorrelationId);
                throw;
                
            } catch (EntityNotFoundException exception) {
                log.Info($"Can not create delivery order {requestOrderId} / {deliveryId}: {exception.Message}.");
                var orderErrorInfo = OrderErrorInfoFactory.Create(exception, requestOrderId);
                
                MessagesQueueManager.UploadOrderError(orderErrorInfo, log.CorrelationId);
                throw;
                
            } catch (Exception exception) {
                log.Info($"Can not create delivery order {requestOrderId} / {deliveryId}: {exception}.");
                var orderErrorInfo = OrderErrorInfoFactory.CreateInternalServerError(exception, requestOrderId);
                
                MessagesQueueManager.UploadOrderError(orderErrorInfo, log.CorrelationId);
                throw;
            }
        }
        
        /// <summary>
        /// Logs the ids and, only when present, the discounts as JSON before conversion.
        /// </summary>
        private void LogBeforeSave([NotNull] CreateOrderRequest request, [NotNull] CommandContextLogger log) {

            log.Info($"Start converting delivery order {request.Id} / {request.DeliveryId}.");
            if (request.DiscountsInfo != null) { log.Info($"DiscountsInfo before CreateDeliveryOrderProcessor: {request.DiscountsInfo.ToJson()}"); }
        }


        /// <summary>
        /// Logs the created order's ids, number and sum to two decimals, then its sums and
        /// discounts.
        /// </summary>
        private void LogAfterSave([NotNull] IDeliveryOrder order, [NotNull] CommandContextLogger log) {

            log.Info($"Delivery order {order.Id} created. DeliveryId: {order.DeliveryId}, Number: {order.Number}, Sum: {order.ResultSum:F2}.");
            log.LogSumAndDiscounts(order, $"after {nameof(CreateDeliveryOrderProcessor)}");
        }
    }
}
