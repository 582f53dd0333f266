// Stand-in for the Front API contract: change notifications the Front raises and the changed-entities lists it returns.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api
{
    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IUser>> UserChanged { get; }
        IObservable<IDeliverySettings> DeliverySettingsChanged { get; }
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
        IObservable<EventArgs> StopListProductsRemainingAmountsChanged { get; }
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
        IObservable<EntityChangedEventArgs<Ride>> DeliveryRideChanged { get; }
        IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Updated,
        Removed,
        Deleted
    }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }

    public sealed class ChangedEntity<T>
    {
        public ChangedEntity(Guid id, T entity, int revision)
        {
            Id = id;
            Entity = entity;
            Revision = revision;
        }

        public Guid Id { get; }
        public T Entity { get; }
        public int Revision { get; }
    }

    public sealed class ChangedEntities<T>
    {
        public ChangedEntities(IEnumerable<ChangedEntity<T>> changedEntities, int maxRevision)
        {
            Entities = (changedEntities ?? throw new ArgumentNullException(nameof(changedEntities))).ToList().AsReadOnly();
            RevisionTo = maxRevision;
        }

        public IReadOnlyList<ChangedEntity<T>> Entities { get; }
        public int RevisionTo { get; }
    }
}
