#nullable enable

using System.Collections.Generic;
using iikoTransport.SyncService.Contracts.Front;

namespace Brarovo.Front.Api.Transport.Infrastructure.Notifications
{
    /// <summary>
    /// Сигнализирует, для каких сущностей нужно отправить обновления,
    /// и хранит соответствующую ревизию фронта.
    /// </summary>
    public class EntitiesToUpdate
    {
        private readonly object lockObject = new object();

        private readonly IDictionary<FrontSyncEntityType, long?> notifications = 
            new Dictionary<FrontSyncEntityType, long?>();
        public bool SendOverHttp { get; set; }
        /// <summary>
        /// Добавить информационное сообщение об обновлении сущностей
        /// </summary>
        public void PushNotification(FrontSyncEntityType entityType, long? frontRevision)
        {
            // A non-null revision always replaces the stored one. A null revision only replaces a
            // stored null, so a pending revision is never lost to a later null push. For example,
            // pushing 5 then null keeps 5, while pushing null then 7 stores 7.
            lock (lockObject)
            {
                if (notifications.TryGetValue(entityType, out var fetched))
                {
                    if (fetched == null || frontRevision != null)
                    {
                        notifications[entityType] = frontRevision;
                    }
                }
                else
                {
                    notifications[entityType] = frontRevision;
                }
            }
        }

        /// <summary>
        /// Удалить и вернуть информационное сообщение об обновлении сущностей для entityType
        ///
        /// Returns:
        /// (true, revision) if exist notifications for <paramref name="entityType"/>
        /// (false, null) otherwise
        /// </summary>
        public (bool, long?) PopNotification(FrontSyncEntityType entityType)
        {
            lock (lockObject)
            {
                if (notifications.TryGetValue(entityType, out var frontRevision))
                {
                    // Removal on pop means each pending notification is handed out exactly once.
                    notifications.Remove(entityType);
                    return (true, frontRevision);
                }

                return (false, null);
            }
        }
    }
}
