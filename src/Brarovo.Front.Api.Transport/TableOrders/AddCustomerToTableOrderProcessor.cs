/*
 * Handles a request to attach a customer to an existing table order. Process checks its arguments,
 * logs start and finish, and runs Update; on any failure it logs the request as JSON and rethrows.
 * Update works inside one continuous operation: it loads the order and lets the OrderConverter
 * find or create the customer through a ConvertContext edit session. It then submits that session
 * if it changed, and finally attaches the matching client to the order.
 */
using System;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.Utils;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Properties;

namespace Brarovo.Front.Api.Transport.TableOrders
{
    public sealed class AddCustomerToTableOrderProcessor : CommandProcessor<AddCustomerToTableOrderRequest>
    {
        /// <summary>
        /// One converter per processor instance, used only through FindOrCreateCustomer in Update.
        /// </summary>
        private readonly OrderConverter converter = new OrderConverter();

        public AddCustomerToTableOrderProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
        {
        }

        protected override void Process(AddCustomerToTableOrderRequest request, CommandContextLogger log)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (log is null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            log.Info("Start adding customer to order.");

            try
            {
                Update(request, log);
            }
            catch (Exception e)
            {
                log.Warn($"Can not add customer to order: [Request: {request.ToJson()}, Exception: {e}].");
                // Rethrown after logging so the caller of Process still sees the failure, and the
                // finish message is not logged.
                throw;
            }

            log.Info($"Finish adding customer to order: [OrderId: {request.OrderId}].");
        }

        private void Update(AddCustomerToTableOrderRequest request, CommandContextLogger log)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (log is null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(operationService =>
            {
                var credentials = operationService.GetCredentials();
                var order = operationService.GetRequiredOrder(request.OrderId);
                var converterContext = new ConvertContext(operationService, request.OrderId);

                var customer = converter.FindOrCreateCustomer(converterContext, request.Customer, request.Customer.Phone);

                // Submitted before the client lookup below, so a customer created in the edit
                // session is committed before it is fetched by id; with no changes nothing is
                // submitted.
                if (converterContext.EditSession.HasChanges)
                {
                    operationService.SubmitChanges(converterContext.EditSession, credentials);
                }

                // When no customer results, any edits above stay submitted and the order is left
                // without a client.
                if (customer is null)
                {
                    return;
                }

                var client = operationService.GetClientById(customer.CustomerId);
                PluginContextEx.Log.Info($"Adding customer {client.Id} to the order {request.OrderId}.");
                operationService.AddClientToOrder(order, client, credentials);
            });
        }
    }
}
