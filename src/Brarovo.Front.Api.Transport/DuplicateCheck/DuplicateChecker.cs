/*
 * Suppresses repeated events within a three-minute window. CanCreate records a route, entity id
 * and correlation id triple and rejects the same triple while it is still held. TryRemove drops a
 * triple so it can pass again at once. All access to the shared list goes through one lock, and
 * expired entries are pruned only when CanCreate runs. DuplicateEventInfo supplies the equality
 * that ignores the recorded time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using iikoTransport.Logging;
using iikoTransport.Utils;

namespace Brarovo.Front.Api.Transport.DuplicateCheck
{
    public class DuplicateChecker
    {
        private const int CacheTtlInMinutes = 3;

        private readonly object lockObject = new object();

        private readonly List<DuplicateEventInfo> entities = new List<DuplicateEventInfo>();

        private static readonly Lazy<DuplicateChecker> instance = new Lazy<DuplicateChecker>();

        public static DuplicateChecker Instance { get; } = instance.Value;

        public DuplicateChecker()
        {
        }

        public bool CanCreate(string route, Guid entityId, Guid correlationId)
        {
            lock (lockObject)
            {
                DateTime currentTime = DateTime.UtcNow;
                DateTime timeLimit = currentTime.AddMinutes(-CacheTtlInMinutes);

                // Entries older than CacheTtlInMinutes are dropped first. A triple accepted at
                // 12:00 is rejected by a call at 12:02, whose cutoff is 11:59, but accepted again
                // at 12:04, whose cutoff is 12:01.
                entities.RemoveAll(eventInfo => eventInfo.DateTime < timeLimit);

                DuplicateEventInfo newDuplicateEventInfo = new DuplicateEventInfo(entityId, correlationId, currentTime, route);

                // IndexOf uses DuplicateEventInfo.Equals, which compares route, entity id and
                // correlation id but not the time, so the fresh timestamp does not prevent a
                // match.
                int index = entities.IndexOf(newDuplicateEventInfo);

                if (index != -1)
                {
                    // A rejected call does not refresh the stored time, so the window is measured
                    // from the first accepted call.
                    return false;
                }
                entities.Add(newDuplicateEventInfo);
                return true;
            }
        }

        public void TryRemove(string route, Guid entityId, Guid correlationId)
        {
            lock (lockObject)
            {
                // The timestamp does not matter here because equality ignores it; removing a
                // triple that is not held does nothing.
                DuplicateEventInfo duplicateEventInfo = new DuplicateEventInfo(entityId, correlationId, DateTime.UtcNow, route);

                entities.Remove(duplicateEventInfo);
            }
        }
    }

    public class DuplicateEventInfo
    {
        public DuplicateEventInfo(Guid entityId, Guid correlationId, DateTime dateTime, string route)
        {
            EntityId = entityId;
            CorrelationId = correlationId;
            DateTime = dateTime;
            Route = route;
        }

        public Guid EntityId { get; }

        public Guid CorrelationId { get; }

        public DateTime DateTime { get; }

        public string Route { get; }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires an exact runtime type match, so an instance of a derived type never equals
            // a base instance.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            var duplicateEventInfo = (DuplicateEventInfo)obj;

            return EntityId.Equals(duplicateEventInfo.EntityId) &&
                   CorrelationId.Equals(duplicateEventInfo.CorrelationId) &&
                   Route.Equals(duplicateEventInfo.Route);
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields Equals compares and leaves out DateTime, so objects
            // that are equal hash alike.
            return (EntityId.GetHashCode() * Route.GetHashCode()) ^ CorrelationId.GetHashCode();
        }
    }
}
