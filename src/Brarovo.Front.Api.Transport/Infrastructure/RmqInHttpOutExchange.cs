/*
 * A variant of the exchange that listens on RabbitMQ like its base but sends routed messages over
 * HTTP to the given transport server, by overriding CreateMessageSender.
 */
using iikoTransport.Logging.Events;
using iikoTransport.RabbitMqClient;
using iikoTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class RmqInHttpOutExchange : RmqInRmqOutExchange
    {
        private readonly string transportServerUri;

        public RmqInHttpOutExchange(
            IMessageProcessor messageProcessor,
            IEventLoggerFactory eventLoggerFactory,
            FrontExchangeOptions exchangeOptions,
            string transportServerUri)
            : base(messageProcessor, eventLoggerFactory, exchangeOptions)
        {
            this.transportServerUri = transportServerUri;
        }

        protected override ICloudMessageSender CreateMessageSender(RabbitMqCredentials credentials)
        {
            // The RabbitMQ sender is still built and wrapped, so replies, which have no route, go
            // out over RabbitMQ.
            return new HttpCloudMessageSender(credentials, transportServerUri, CreateRmqMessageSender(credentials));
        }
    }
}
