/*
 * Adds payments and tips to an existing order, then notifies the front and the message queue.
 * Process runs Update through WithRetry with EntityModifiedException named as the retryable type.
 * If an exception still escapes, Process logs the request, marks a delivery order as problematic
 * and rethrows. Update works inside one continuous operation. It builds payment items in an edit
 * session and submits them, then processes prepayments against the submitted entities and adds
 * donations from the tips. The closing branch matches the item processor: delivery orders versus
 * other orders.
 */
using System;
using System.Collections.Generic;

using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.Utils;

using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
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
    public sealed class AddOrderPaymentsProcessor : CommandProcessor<AddOrderPaymentsRequest>
    {
        private readonly OrderConverter orderConverter = new OrderConverter();

        public AddOrderPaymentsProcessor(IMessagesQueueManager messagesQueueManager)
            : base(messagesQueueManager)
        {
        }

        protected override void Process(AddOrderPaymentsRequest request, CommandContextLogger log)
        {
            if(request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if(log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            log.Info("Start adding order payments.");
            try
            {
                // Each attempt calls Update anew, and Update reloads the order, so an attempt
                // after a concurrent modification works on the current state of the order.
                WithRetry.Do(() => Update(request, log), 2, exceptionTypes: typeof(EntityModifiedException));
            }
            catch(Exception e)
            {
                log.Warn($"Cannot add order payments: [Request: {request.ToJson()}, Exception: {e}].");
                // This runs only when an exception leaves WithRetry, so attempts that a retry
                // recovered from never set the problem flag.
                SetAddingPaymentsProblem(request.OrderId, log);
                throw;
            }

            log.Info($"Finish adding order payments: [{nameof(request.OrderId)}: {request.OrderId}].");
        }

        private void Update(AddOrderPaymentsRequest request, CommandContextLogger log)
        {
            if(request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if(log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            // The lambda receives an operationService, and the edit session, credentials and
            // submit all go through it. The order, however, is read through
            // PluginContext.Operations.
            PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(operationService =>
            {
                // Получаем необходимые объекты
                IOrder order = PluginContext.Operations.GetRequiredOrder(request.OrderId);
                IDeliveryOrder delivery = order as IDeliveryOrder;
                if(delivery != null)
                {
                    log.LogSumAndDiscounts(delivery, "before AddOrderPaymentsRequest");
                }

                IEditSession editSession = operationService.CreateEditSession();

                // request.Payments is dereferenced here, so a null payments array throws before
                // any payment is added to the session.
                log.Info($"Adding {request.Payments.Length} payments to order {order.Id}");
                // AddPaymentsToEditSession fills this list, and the same list is then handed to
                // ProcessPrepayments after the submit.
                List<INewPaymentItemStub> newPaymentItems = new List<INewPaymentItemStub>();
                orderConverter.AddPaymentsToEditSession(editSession, order, request.Payments, newPaymentItems);

                // Необходимо сохранить изменения, чтобы получить необходимый ISubmittedOperationContext
                ICredentials credentials = operationService.GetCredentials();
                ISubmittedEntities submittedEntities = operationService.SubmitChanges(editSession, credentials);

                // Prepayments are processed with the same credentials only after the first submit.
                // Donations follow, so a failure in either step happens after the payments
                // themselves are already saved.
                orderConverter.ProcessPrepayments<IOrder>(operationService, newPaymentItems, order, credentials, submittedEntities);

                // Tips from the request are added as donations in a separate call, using the order
                // loaded at the start of this attempt.
                orderConverter.AddDonations(operationService, order.Id, request.Tips, order, credentials);

                if(delivery != null)
                {
                    log.LogSumAndDiscounts(delivery, "after AddOrderPaymentsRequest");

                    PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(delivery.Number, delivery.ExpectedDeliverTime);
                    MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
                }
                else
                {
                    PluginContextEx.OrderOperationsNotifier.PostChangeOrderNotificationToFront(order.Number);
                    // For an order that is not a delivery, the front gets an order change
                    // notification, and the request's reserve id goes to UploadUpdateIfBanquet.
                    UpdateOrderHelper.UploadUpdateIfBanquet(MessagesQueueManager, PluginContext.Operations, request.ReserveId, order, log);
                }
            });
        }

        /// <summary>
        /// Follows the same steps as SetAddingItemsProblem but writes the payments problem comment;
        /// errors while saving are only logged.
        /// </summary>
        private static void SetAddingPaymentsProblem(Guid orderId, CommandContextLogger log)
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
                editSession.ChangeDeliveryProblemStatus(true, deliveryOrder);
                editSession.ChangeDeliveryProblemComment(TransportLocalResources.ProblemAddOrderPayments, deliveryOrder);
                PluginContext.Operations.SubmitChanges(editSession, credentials);
            }
            catch(Exception e)
            {
                log.Error($"Cannot save problem about adding delivery payments: [Exception: {e}].");
            }
        }
    }
}
