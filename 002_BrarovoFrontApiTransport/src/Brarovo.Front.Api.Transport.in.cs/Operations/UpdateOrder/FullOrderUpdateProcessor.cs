namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate
{
    using System;
    using global::iikoTransport.Logging;
    using Transport.MessagesQueue;
    using ILog = global::iikoTransport.Logging.ILog;

    public class FullOrderUpdateProcessor
    {
        private readonly IMessagesQueueManager messagesQueueManager;
        private readonly UpdateService updateService = new UpdateService();
        private readonly ILog log = PluginContext.Log;

        public FullOrderUpdateProcessor(IMessagesQueueManager messagesQueueManager)
        {
            this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
        }
    }
}
