/*
 * Publishes queued messages over RabbitMQ. A reply, which has no route, goes back through
 * SendResponse to its ReplyTo. A routed request is sent, unless it has expired, to an outgoing
 * queue picked from its route. Each publish builds a new MessageSender over the shared connection
 * manager and queue manager. When multiple queues are enabled, the route picks a queue name with a
 * suffix; otherwise every request goes to the single outgoing queue from the credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iikoTransport.RabbitMqClient;
using iikoTransport.TransportService.Contracts;
using iikoTransport.Utils;
using RabbitMQ.Client.Events;
using Message = Brarovo.Front.Api.Transport.MessagesQueue.Message;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class RmqCloudMessageSender : ICloudMessageSender
    {
        /// <summary>
        /// Routes that go to the Main queue when multiple queues are in use.
        /// </summary>
        private static readonly string[] MainQueueRoutes =
        {
            "Sync/NotifyEntityChanged",
            "Orders/SaveOrder",
            "Orders/SaveOrderUpdates",
            "Orders/SetOrderDeleted",
            "Orders/SetOrderError",
            "Orders/SaveReserve",
            "Orders/SetReserveDeleted",
            "Orders/SetReserveError",
            "Orders/SaveTableOrder",
            "Orders/SetTableOrderDeleted",
            "Orders/SetTableOrderError",
            "Commands/ChangeCommandStatus"
        };

        /// <summary>
        /// Routes that go to the BookingInOut queue. They are checked before MainQueueRoutes.
        /// </summary>
        private static readonly string[] CreateQueueRoutes =
        {
            "Orders/OrderCreated",
            "Commands/CreateDeliveryCommandStatus"
        };

        private readonly IRmqConnectionManager rmqConnectionManager;
        private readonly QueueManager queueManager;
        private readonly RabbitMqCredentials credentials;
        private readonly FrontExchangeOptions exchangeOptions;

        public RmqCloudMessageSender(
            IRmqConnectionManager rmqConnectionManager,
            RabbitMqCredentials credentials,
            FrontExchangeOptions exchangeOptions)
        {
            this.credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            this.rmqConnectionManager = rmqConnectionManager;
            // With no connection manager there is no queue manager either, so PublishMessage will
            // throw.
            queueManager = rmqConnectionManager != null ? new QueueManager(rmqConnectionManager) : null;
            this.exchangeOptions = exchangeOptions;
        }

        /// <summary>
        /// Ready only when a connection manager exists and its connection is open.
        /// </summary>
        public bool IsReady => rmqConnectionManager != null && rmqConnectionManager.IsOpen;

        public void PublishMessage(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Both checks throw NullReferenceException instead of holding the message, so the
            // caller has to handle a publish attempt while disconnected.
            if (rmqConnectionManager == null || !rmqConnectionManager.IsOpen)
            {
                throw new NullReferenceException("RabbitMq connection is not initialized.");
            }

            if (queueManager == null)
            {
                throw new NullReferenceException("RabbitMq QueueManager is not initialized.");
            }

            var messageSender = new MessageSender(
                TransportLogger.Instance,
                rmqConnectionManager,
                queueManager,
                null,
                PluginContextEx.Config.MaxRmqMessageSizeBytes,
                PluginContextEx.Config.MaxLoggingMessageBodyLength);

            // The body is converted once, before the branch, and used for both the reply and the
            // routed request.
            var rmqMessageBody = message.Data.FromJson();
            if (string.IsNullOrEmpty(message.Route))
            {
                messageSender.SendResponse(rmqMessageBody, message.CorrelationId, message.ReplyTo);
            }
            else
            {
                // The expiration returned here is passed to the broker along with the request.
                var (expired, expiration) = MessagesQueue.MessageHelper.GetExpiration(message);
                if (expired)
                {
                    // Сообщение уже просрочилось. Не имеет смысла его отправлять.
                    return;
                }

                messageSender.Run(
                    rmqMessageBody,
                    message.CorrelationId,
                    GetQueueName(message.Route),
                    message.Route,
                    expiration,
                    credentials.AppId,
                    null);
            }
        }

        /// <summary>
        /// Picks the outgoing queue name for a route. For example, with UseMultipleQueues set,
        /// "Orders/SaveOrder" maps to the Main suffix, "Orders/OrderCreated" to BookingInOut,
        /// "Dictionaries/ReportTerminalGroupAlive" to Takeaway, and any unlisted route to
        /// Dictionary.
        /// </summary>
        private string GetQueueName(string route)
        {
            if (!exchangeOptions.HasFlag(FrontExchangeOptions.UseMultipleQueues))
            {
                return credentials.QueueOut;
            }

            if (route == "Dictionaries/ReportTerminalGroupAlive")
            {
                return GetQueueName(FrontQueue.Takeaway);
            }

            if (CreateQueueRoutes.Contains(route))
            {
                return GetQueueName(FrontQueue.BookingInOut);
            }

            if (MainQueueRoutes.Contains(route))
            {
                return GetQueueName(FrontQueue.Main);
            }

            return GetQueueName(FrontQueue.Dictionary);
        }

        private string GetQueueName(FrontQueue frontQueue)
        {
            // The name is the credentials' outgoing queue, a dot, and the suffix that FrontConsts
            // gives for this queue.
            var suffix = FrontConsts.QueueSuffixes[frontQueue];
            return $"{credentials.QueueOut}.{suffix}";
        }
    }
}
