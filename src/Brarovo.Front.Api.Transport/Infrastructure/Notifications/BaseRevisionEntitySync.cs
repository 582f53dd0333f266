/*
 * Base for revision sync of one entity type. A derived class reports the current front revision
 * for its type and creates the notifier that watches it, and callers can set and read the
 * SentInitialRevision flag.
 */
using System;
using iikoTransport.TransportService.Contracts.SyncSystem;
using Brarovo.Front.Api.Transport.DeliveryOrders;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.Infrastructure.Notifications
{
    public abstract class BaseRevisionEntitySync
    {
        protected BaseRevisionEntitySync(FrontSyncEntityType entityType)
        {
            EntityType = entityType;
        }

        public FrontSyncEntityType EntityType { get; }
        public bool SentInitialRevision { get; set; }

        /// <summary>
        /// Метод для нотификаций и сообщения с частичной версионной сверкой.
        /// </summary>
        public abstract long GetFrontRevision();

        public abstract BaseNotifier CreateNotifier(TimeSpan syncInterval, IMessagesQueueManager messagesQueueManager);
    }
}
