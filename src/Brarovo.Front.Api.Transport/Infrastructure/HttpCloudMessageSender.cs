/*
 * Sends a queued outgoing message to the cloud. Messages with no route are replies and are handed
 * to the wrapped RabbitMQ sender. Routed messages are posted over HTTP through the transport
 * service client, which the constructor builds once and every call shares. A routed message whose
 * expiration has passed is dropped without being sent.
 */
using System;
using iikoTransport.ServiceClient;
using iikoTransport.TransportService.Client;
using iikoTransport.Utils;
using Message = Brarovo.Front.Api.Transport.MessagesQueue.Message;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class HttpCloudMessageSender : ICloudMessageSender
    {
        private readonly MethodCallSettingsFactory methodCallSettingsFactory;
        private readonly RabbitMqCredentials credentials;
        private readonly ITransportServiceClient transportServiceClient;
        private readonly ICloudMessageSender rmqMessageSender;

        public HttpCloudMessageSender(RabbitMqCredentials credentials, string transportServerUri, ICloudMessageSender rmqMessageSender)
        {
            this.credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            methodCallSettingsFactory = new MethodCallSettingsFactory(TimeSpan.FromMinutes(1), 1);
            this.rmqMessageSender = rmqMessageSender;
            
            var options = new TransportServiceClientOptions(transportServerUri);
            transportServiceClient = new TransportServiceClient(
                new System.Net.Http.HttpClient(),
                options,
                methodCallSettingsFactory,
                PluginContextEx.Log,
                null);
        }

        /// <summary>
        /// Always reports ready; the readiness of the wrapped RabbitMQ sender is not consulted.
        /// </summary>
        public bool IsReady => true;

        public void PublishMessage(Message message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (string.IsNullOrEmpty(message.Route))
            {
                // Исходящий ответ.
                rmqMessageSender.PublishMessage(message);
            }
            else
            {
                var (expired, _) = MessagesQueue.MessageHelper.GetExpiration(message);
                if (expired)
                {
                    return;
                }
                var transportMessage = message.Data.FromJson();
                // Each call gets its own settings, keyed by the message's correlation id with a 30
                // second timeout, and auth from the credentials is added to them before the call.
                var settings = methodCallSettingsFactory.CreateWithTimeout(message.CorrelationId, TimeSpan.FromSeconds(30));
                HttpHelper.AddAuth(settings, credentials, message.CorrelationId);
                // The call blocks until the HTTP request finishes, and any exception it throws
                // reaches the caller of PublishMessage.
                transportServiceClient.Call<object, object>(message.Route, transportMessage, settings).GetAwaiter().GetResult();
            }
        }
    }
}
