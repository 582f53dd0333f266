/*
 * Builds a ride change feed from the delivery order change feed. For each delivery order changed
 * after the given revision, it looks up the linked ride and keeps only rides whose own revision is
 * newer. It returns those rides together with the highest such revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Transport.Infrastructure;

namespace Brarovo.Front.Api.Transport.Rides
{
    public static class FakeApi
    {
        public static ChangedEntities<Ride> GetChangedRides(this IOperationService operationService, Int32 revisionFrom)
        {
            PluginContextEx.Log.Info($"GetChangedRides from {revisionFrom}");
            // операция получения измененных значений некоторых объектов
            var changedEntities = operationService.GetChangedDeliveryOrders(revisionFrom).Entities;
            // A delivery order with no linked ride is skipped, and so is a ride whose revision is
            // not above revisionFrom.
            var updatedRides = new List<Ride>();
            foreach (var entity in changedEntities)
            {
                var ride = operationService.TryGetRideByDeliveryOrderId(entity.Id);
                if (ride != null && ride.Revision > revisionFrom)
                {
                    updatedRides.Add(ride);
                }
            }

            if (updatedRides.Count != 0)
            {
                return new ChangedEntities<Ride>(
                    changedEntities: updatedRides.Select(ride => new ChangedEntity<Ride>(ride.Id, ride, ride.Revision)).ToList(),
                    maxRevision: updatedRides.Max(e => e.Revision));
            }
            // When nothing changed, the max revision stays at revisionFrom, so a caller that
            // passes it back asks for the same range again.
            return new ChangedEntities<Ride>(Array.Empty<ChangedEntity<Ride>>(), revisionFrom);
        }
    }
}
