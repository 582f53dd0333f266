/*
 * Base for notifiers that report changes of one fixed entity type to the cloud. A derived class
 * owns a subscription, which Dispose releases, and calls NotifyEntityChanged to queue a change
 * notice through the messages queue manager.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.Logging;
using iikoTransport.SyncService.Contracts.Front;

namespace Brarovo.Front.Api.Transport.Infrastructure.Notifications
{
    public abstract class BaseNotifier : IDisposable
    {
        protected readonly IMessagesQueueManager MessagesQueueManager;
        protected readonly ILog Logger;

        private readonly FrontSyncEntityType syncEntityType;

        protected BaseNotifier(TimeSpan syncInterval, IMessagesQueueManager messagesQueueManager, ILog logger, FrontSyncEntityType syncEntityType)
        {
            SyncInterval = syncInterval;
            MessagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.syncEntityType = syncEntityType;
        }

        public TimeSpan SyncInterval { get; }

        /// <summary>
        /// A derived class must set this before Dispose runs, because Dispose calls Dispose on it
        /// with no null check.
        /// </summary>
        protected abstract IDisposable Subscription { get; set; }

        protected void NotifyEntityChanged(Guid entityId)
        {
            // A new correlation id for each notice ties the log line to the queued message. The
            // entity id appears only in the log; the queue manager gets the entity type, null and
            // the correlation id.
            var correlationId = Guid.NewGuid();
            Logger.Info($"[correlationId: {correlationId}] NotifyEntityChanged: {syncEntityType}, entityId: {entityId}");
            MessagesQueueManager.NotifyEntityChanged(syncEntityType, null, correlationId);
        }

        public void Dispose()
        {
            Subscription.Dispose();
        }
    }
}
