/*
 * Adds incoming items and combos to an existing order, then tells the front and the message queue
 * about the change. Process wraps Update so that any failure is logged with the serialized
 * request, flagged on the order when it is a delivery, and rethrown to the caller. Update loads
 * the order, hands the items to the shared OrderConverter, and then branches. Delivery orders get
 * a delivery notification and a delivery update upload. Other orders get an order notification and
 * an upload call that receives the request's reserve id.
 */
using System;

using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.Utils;

using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Framework;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
    public sealed class AddOrderItemsProcessor : CommandProcessor<AddOrderItemsRequest>
    {
        private readonly OrderConverter converter = new OrderConverter();

        public AddOrderItemsProcessor(IMessagesQueueManager messagesQueueManager)
            : base(messagesQueueManager)
        {
        }

        protected override void Process(AddOrderItemsRequest request, CommandContextLogger log)
        {
            if(request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if(log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            log.Info("Start adding order items.");
            try
            {
                // Update runs once with no retry wrapper, so a single failure goes straight to the
                // catch below.
                Update(request, log);
            }
            catch(Exception e)
            {
                log.Warn($"Can not add order items: [Request: {request.ToJson()}, Exception: {e}].");
                // The problem marker is written before the rethrow. SetAddingItemsProblem logs its
                // own errors instead of throwing, so the caller still sees the original exception
                // even if marking fails.
                SetAddingItemsProblem(request.OrderId, log);
                throw;
            }

            log.Info($"Finish adding order items: [{nameof(request.OrderId)}: {request.OrderId}].");
        }

        private void Update(AddOrderItemsRequest request, CommandContextLogger log)
        {
            if(request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if(log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            // Получаем необходимые объекты
            IOrder order = PluginContext.Operations.GetRequiredOrder(request.OrderId);
            // This cast chooses the branch for both the sum logging and the notifications below; a
            // null result means the order is not a delivery.
            IDeliveryOrder delivery = order as IDeliveryOrder;
            if(delivery != null)
            {
                log.LogSumAndDiscounts(delivery, "before AddOrderItemsRequest");
            }

            // All new items are attached to the order's first guest.
            IOrderGuestItem orderGuestItem = order.Guests[0];

            converter.AddOrderItems(request.Items, request.Combos, order, orderGuestItem, request.AutoServicePrint);

            log.Info($"Changes were submitted for order {order.Id}, with {log.CorrelationId}.");

            if(delivery != null)
            {
                log.LogSumAndDiscounts(delivery, "after AddOrderItemsRequest");

                // Delivery orders are identified to the front by number and expected delivery
                // time, and the update is queued with the command's correlation id.
                PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(delivery.Number, delivery.ExpectedDeliverTime);
                MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
            }
            else
            {
                PluginContextEx.OrderOperationsNotifier.PostChangeOrderNotificationToFront(order.Number);
                // The upload decision is left to UploadUpdateIfBanquet, which receives the reserve
                // id taken from the request.
                UpdateOrderHelper.UploadUpdateIfBanquet(MessagesQueueManager, PluginContext.Operations, request.ReserveId, order, log);
            }
        }

        /// <summary>
        /// Marks a delivery order as problematic with a localized comment; for any other order it
        /// returns without changes. The order is read again by id, so this works even when Update
        /// failed before loading it. Only a null log throws, because that check sits outside the
        /// try.
        /// </summary>
        private static void SetAddingItemsProblem(Guid orderId, CommandContextLogger log)
        {
            if(log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            // Не стоит кидать наружу ошибки из этого метода
            try
            {
                IOrder order = PluginContext.Operations.GetRequiredOrder(orderId);
                IDeliveryOrder deliveryOrder = order as IDeliveryOrder;
                if (deliveryOrder == null)
                {
                    return;
                }

                ICredentials credentials = PluginContext.Operations.GetCredentials();

                IEditSession editSession = PluginContext.Operations.CreateEditSession();
                // The status and the comment are set in one edit session and saved by a single
                // submit.
                editSession.ChangeDeliveryProblemStatus(true, deliveryOrder);
                editSession.ChangeDeliveryProblemComment(TransportLocalResources.ProblemAddOrderItems, deliveryOrder);
                PluginContext.Operations.SubmitChanges(editSession, credentials);
            }
            catch(Exception e)
            {
                log.Error($"Cannot save problem about adding delivery items: [Exception: {e}].");
            }
        }
    }
}
