// Stand-in for the cloud transport's RabbitMQ client library, over RabbitMQ.Client 6.x.
// Message layout (both directions): body = UTF-8 JSON; BasicProperties.Type = route (empty for a reply);
// CorrelationId = correlation id (Guid); ReplyTo = queue for the answer; AppId = sender's app id;
// Expiration = time to live (ms); header "TrnTimeout" = time the command may take (ms); other headers as strings.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using iikoTransport.Common.Contracts;
using iikoTransport.Logging;
using iikoTransport.Logging.Events;
using iikoTransport.Utils;

namespace iikoTransport.RabbitMqClient
{
    public interface IRmqConnectionManager : IDisposable
    {
        bool IsOpen { get; }

        IConnection GetOrCreateConnection();
    }

    // Keeps one connection to the first reachable node ("host", "host:port" or "amqp[s]://host:port").
    public class RmqConnectionManager : IRmqConnectionManager
    {
        private readonly object sync = new object();
        private readonly ConnectionFactory connectionFactory;
        private readonly ILog log;
        private readonly IList<AmqpTcpEndpoint> endpoints;
        private IConnection connection;
        private bool disposed;

        public RmqConnectionManager(ConnectionFactory connectionFactory, ILog log, bool useSsl, string[] nodes)
        {
            this.connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            if (nodes == null || nodes.Length == 0)
                throw new ArgumentNullException(nameof(nodes));
            endpoints = nodes.Select(node => ParseNode(node, useSsl)).ToList();
        }

        public bool IsOpen => connection?.IsOpen == true;

        public IConnection GetOrCreateConnection()
        {
            lock (sync)
            {
                if (disposed)
                    throw new ObjectDisposedException(nameof(RmqConnectionManager));
                if (connection?.IsOpen == true)
                    return connection;

                connection?.Dispose();
                connection = connectionFactory.CreateConnection(endpoints);
                connection.ConnectionShutdown += (sender, args) => log.Warn($"RMQ connection closed: {args.ReplyCode} {args.ReplyText}");
                log.Info($"RMQ connection to {connection.Endpoint} opened.");
                return connection;
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                    return;
                disposed = true;
                if (connection?.IsOpen == true)
                    connection.Close(TimeSpan.FromSeconds(10));
                connection?.Dispose();
                connection = null;
            }
        }

        private static AmqpTcpEndpoint ParseNode(string node, bool useSsl)
        {
            var endpoint = node.Contains("://") ? new AmqpTcpEndpoint(new Uri(node)) : AmqpTcpEndpoint.Parse(node.Trim());
            if (useSsl)
            {
                endpoint.Ssl = new SslOption(endpoint.HostName, enabled: true);
                if (!node.Contains("://") && !node.Contains(":"))
                    endpoint.Port = AmqpTcpEndpoint.DefaultAmqpSslPort;
            }

            return endpoint;
        }
    }

    // Checks (passively) that the queues messages go to exist, so that a message is not dropped by the broker unnoticed.
    public class QueueManager
    {
        private readonly IRmqConnectionManager connectionManager;
        private readonly ConcurrentDictionary<string, bool> knownQueues = new ConcurrentDictionary<string, bool>();

        public QueueManager(IRmqConnectionManager connectionManager)
        {
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        }

        public void EnsureQueueExists(string queueName)
        {
            if (string.IsNullOrWhiteSpace(queueName))
                throw new ArgumentNullException(nameof(queueName));
            if (knownQueues.ContainsKey(queueName))
                return;

            using (var channel = connectionManager.GetOrCreateConnection().CreateModel())
            {
                channel.QueueDeclarePassive(queueName);
            }

            knownQueues[queueName] = true;
        }
    }

    public class MessageSender
    {
        private static readonly TimeSpan ConfirmTimeout = TimeSpan.FromSeconds(30);

        private readonly ILog log;
        private readonly IRmqConnectionManager connectionManager;
        private readonly QueueManager queueManager;
        private readonly string exchange;
        private readonly int maxMessageSizeBytes;
        private readonly int maxLoggingMessageBodyLength;

        // exchange: null or empty publishes to the default exchange, whose routing key is the queue name.
        public MessageSender(ILog log, IRmqConnectionManager connectionManager, QueueManager queueManager, string exchange,
            int maxMessageSizeBytes, int maxLoggingMessageBodyLength)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            this.queueManager = queueManager ?? throw new ArgumentNullException(nameof(queueManager));
            this.exchange = exchange ?? string.Empty;
            this.maxMessageSizeBytes = maxMessageSizeBytes;
            this.maxLoggingMessageBodyLength = maxLoggingMessageBodyLength;
        }

        public void Run(object body, Guid correlationId, string queueName, string route, int? expiration, string appId,
            IDictionary<string, string> headers)
        {
            if (string.IsNullOrWhiteSpace(route))
                throw new ArgumentNullException(nameof(route));
            queueManager.EnsureQueueExists(queueName);
            Publish(body, correlationId, queueName, route, expiration, appId, headers);
        }

        public void SendResponse(object body, Guid correlationId, string replyTo)
        {
            if (string.IsNullOrWhiteSpace(replyTo))
                throw new ArgumentNullException(nameof(replyTo));
            Publish(body, correlationId, replyTo, null, null, null, null);
        }

        private void Publish(object body, Guid correlationId, string queueName, string route, int? expiration, string appId,
            IDictionary<string, string> headers)
        {
            var json = body.ToJson();
            var bytes = Encoding.UTF8.GetBytes(json);
            if (maxMessageSizeBytes > 0 && bytes.Length > maxMessageSizeBytes)
                throw new InvalidOperationException($"Message {route} [{correlationId}] is {bytes.Length} bytes, more than {maxMessageSizeBytes}.");

            using (var channel = connectionManager.GetOrCreateConnection().CreateModel())
            {
                channel.ConfirmSelect();
                var properties = channel.CreateBasicProperties();
                properties.Persistent = true;
                properties.ContentType = "application/json";
                properties.ContentEncoding = "utf-8";
                properties.CorrelationId = correlationId.ToString();
                if (route != null)
                    properties.Type = route;
                if (expiration.HasValue)
                    properties.Expiration = Math.Max(0, expiration.Value).ToString();
                if (appId != null)
                    properties.AppId = appId;
                if (headers != null && headers.Count > 0)
                    properties.Headers = headers.ToDictionary(header => header.Key, header => (object)header.Value);

                channel.BasicPublish(exchange, queueName, properties, bytes);
                channel.WaitForConfirmsOrDie(ConfirmTimeout);
            }

            log.Debug($"RMQ message {route ?? "(reply)"} [{correlationId}] sent to {queueName}: {json.Truncate(maxLoggingMessageBodyLength)}");
        }
    }

    internal static class LogText
    {
        public static string Truncate(this string text, int maxLength)
        {
            return maxLength > 0 && text != null && text.Length > maxLength ? text.Substring(0, maxLength) + "..." : text;
        }
    }

    public interface IMessageProcessor
    {
        Task ProcessAsync(string message, string route, int? timeout, string replyTo, Guid correlationId,
            IDictionary<string, string> headers, EventLogger eventLogger);
    }

    public interface IMessageListener : IDisposable
    {
        void StartListening();
    }

    // Consumes a queue (needs ConnectionFactory.DispatchConsumersAsync) and hands each message to the processor; the message is
    // acknowledged once processed, put back into the queue once if processing threw a TransportException that asks for it,
    // rejected otherwise.
    public class MessageListener : IMessageListener
    {
        public const string TimeoutHeader = "TrnTimeout";

        private readonly ILog log;
        private readonly IRmqConnectionManager connectionManager;
        private readonly string queueName;
        private readonly IMessageProcessor messageProcessor;
        private readonly IEventLoggerFactory eventLoggerFactory;
        private readonly string consumerTag;
        private readonly int maxMessageSizeBytes;
        private readonly ushort prefetchCount;
        private readonly int maxLoggingMessageBodyLength;
        private IModel channel;
        private string activeConsumerTag;

        // consumerTag: null lets the broker name the consumer.
        public MessageListener(ILog log, IRmqConnectionManager connectionManager, string queueName, IMessageProcessor messageProcessor,
            IEventLoggerFactory eventLoggerFactory, string consumerTag, int maxMessageSizeBytes, int prefetchCount,
            int maxLoggingMessageBodyLength)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            this.queueName = queueName ?? throw new ArgumentNullException(nameof(queueName));
            this.messageProcessor = messageProcessor ?? throw new ArgumentNullException(nameof(messageProcessor));
            this.eventLoggerFactory = eventLoggerFactory ?? throw new ArgumentNullException(nameof(eventLoggerFactory));
            this.consumerTag = consumerTag ?? string.Empty;
            this.maxMessageSizeBytes = maxMessageSizeBytes;
            this.prefetchCount = (ushort)Math.Max(1, prefetchCount);
            this.maxLoggingMessageBodyLength = maxLoggingMessageBodyLength;
        }

        public void StartListening()
        {
            if (channel != null)
                throw new InvalidOperationException($"Already listening to {queueName}.");

            channel = connectionManager.GetOrCreateConnection().CreateModel();
            channel.BasicQos(0, prefetchCount, false);
            channel.ModelShutdown += (sender, args) => log.Warn($"RMQ channel of {queueName} closed: {args.ReplyCode} {args.ReplyText}");
            var consumer = new AsyncEventingBasicConsumer(channel);
            consumer.Received += OnReceived;
            activeConsumerTag = channel.BasicConsume(queueName, false, consumerTag, consumer);
            log.Info($"Listening to RMQ queue {queueName}.");
        }

        public void Dispose()
        {
            var prevChannel = channel;
            channel = null;
            if (prevChannel == null)
                return;
            try
            {
                if (prevChannel.IsOpen)
                {
                    if (activeConsumerTag != null)
                        prevChannel.BasicCancel(activeConsumerTag);
                    prevChannel.Close();
                }
            }
            finally
            {
                prevChannel.Dispose();
            }
        }

        private async Task OnReceived(object sender, BasicDeliverEventArgs args)
        {
            var model = ((AsyncEventingBasicConsumer)sender).Model;
            var properties = args.BasicProperties;
            var bodyBytes = args.Body.ToArray();
            Guid.TryParse(properties.CorrelationId, out var correlationId);
            var route = properties.Type;

            if (maxMessageSizeBytes > 0 && bodyBytes.Length > maxMessageSizeBytes)
            {
                log.Error($"RMQ message {route} [{correlationId}] of {bodyBytes.Length} bytes is bigger than {maxMessageSizeBytes}; rejected.");
                model.BasicReject(args.DeliveryTag, false);
                return;
            }

            var body = Encoding.UTF8.GetString(bodyBytes);
            var headers = GetHeaders(properties);
            if (!headers.TryGetValue(TimeoutHeader, out var timeoutText))
                timeoutText = properties.Expiration;
            var timeout = int.TryParse(timeoutText, out var timeoutMs) ? timeoutMs : (int?)null;
            log.Debug($"RMQ message {route} [{correlationId}] received from {queueName}: {body.Truncate(maxLoggingMessageBodyLength)}");

            using (var eventLogger = eventLoggerFactory.Create(properties.AppId ?? queueName, correlationId))
            {
                try
                {
                    await messageProcessor.ProcessAsync(body, route, timeout, properties.ReplyTo, correlationId, headers, eventLogger).ConfigureAwait(false);
                    model.BasicAck(args.DeliveryTag, false);
                }
                catch (Exception e)
                {
                    var requeue = e is TransportException transportException && transportException.RequeueRequired && !args.Redelivered;
                    log.Error($"RMQ message {route} [{correlationId}] failed{(requeue ? "; put back into the queue" : string.Empty)}.", e);
                    if (model.IsOpen)
                        model.BasicNack(args.DeliveryTag, false, requeue);
                }
            }
        }

        private static Dictionary<string, string> GetHeaders(IBasicProperties properties)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (properties.Headers == null)
                return headers;
            foreach (var header in properties.Headers)
                headers[header.Key] = header.Value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : header.Value?.ToString();
            return headers;
        }
    }
}
