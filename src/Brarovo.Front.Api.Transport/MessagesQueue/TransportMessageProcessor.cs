/*
 * Routes incoming transport messages by route name. Terminal group data requests and mobile order
 * sync requests go to dedicated processors that reply to replyTo. Every other route goes to
 * IncomingMessageProcessor. All three processors are built on the queue manager given to the
 * constructor. Messages with the TrnNeedCount header are counted before routing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using iikoTransport.RabbitMqClient;
using iikoTransport.Utils;
using iikoTransport.Logging;
using iikoTransport.Logging.Events;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.PublicApi.Contracts.Front;

using Brarovo.Front.Api.Transport.MobileDeliveryOrder;
using Brarovo.Front.Api.Transport.TerminalGroupData;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    public sealed class TransportMessageProcessor : IMessageProcessor, IDisposable
    {
        #region Fields

        private readonly MobileDeliveryOrderProcessor mobileDeliveryOrderProcessor;
        private readonly TerminalGroupDataProcessor terminalGroupDataProcessor;

        private readonly IncomingMessageProcessor incomingMessageProcessor;
        private readonly IncomingMessageCounter incomingMessageCounter;

        #endregion

        #region Constructor

        public TransportMessageProcessor(IMessagesQueueManager messagesQueueManager, IncomingMessageCounter incomingMessageCounter)
        {
            if (messagesQueueManager == null)
                throw new ArgumentNullException(nameof(messagesQueueManager));

            // The counter is required; a null argument throws before any processor is created.
            this.incomingMessageCounter = incomingMessageCounter ?? throw new ArgumentNullException(nameof(incomingMessageCounter));

            incomingMessageProcessor = new IncomingMessageProcessor(messagesQueueManager);
            mobileDeliveryOrderProcessor = new MobileDeliveryOrderProcessor(messagesQueueManager);
            terminalGroupDataProcessor = new TerminalGroupDataProcessor(messagesQueueManager);
        }

        #endregion

        #region Methods

        public async Task ProcessAsync(
            string message,
            string route,
            int? timeout,
            string replyTo,
            Guid correlationId,
            IDictionary<string, string> headers,
            EventLogger eventLogger)
        {
            // Whitespace-only text is rejected the same way as null, with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(message))
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (string.IsNullOrWhiteSpace(route))
            {
                throw new ArgumentNullException(nameof(route));
            }

            // Only the presence of the key matters; its value is ignored, and null headers count
            // as absent. Counting happens before routing, so a message is counted even if its
            // processing later throws.
            if (headers?.ContainsKey("TrnNeedCount") ?? false)
            {
                incomingMessageCounter.Increase();
            }

            switch (route)
            {
                case "Internal/GetTerminalGroupData":
                    // The JSON is parsed before replyTo is checked, so a malformed body fails
                    // first.
                    var collectTerminalGroupDataRequest = message.FromJson<CollectTerminalGroupDataRequest>();
                    if (string.IsNullOrWhiteSpace(replyTo))
                    {
                        throw new ArgumentNullException(nameof(replyTo));
                    }

                    await terminalGroupDataProcessor.Process(collectTerminalGroupDataRequest, correlationId, replyTo);
                    break;

                case "Orders/MobileSyncOrders":
                    var request = message.FromJson<MobileOrdersSyncRequest>();
                    if (string.IsNullOrWhiteSpace(replyTo))
                    {
                        throw new ArgumentNullException(nameof(replyTo));
                    }

                    // Unlike the terminal group branch, this call is not awaited.
                    mobileDeliveryOrderProcessor.Process(request, correlationId, replyTo);
                    break;

                default:
                    // All remaining routes pass timeout, correlation id and headers on; replyTo is
                    // not passed.
                    await incomingMessageProcessor.ProcessAsync(message, route, timeout, correlationId, headers);
                    break;
            }
        }

        public void Dispose()
        {
            // no resources to dispose
        }

        #endregion
    }
}
