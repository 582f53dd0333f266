// Stand-in for the cloud transport service's contracts: entity change notifications and update requests (SyncService).
using System;

namespace iikoTransport.SyncService.Contracts.Front
{
    // The names the callers use for the same entity share one value.
    public enum FrontSyncEntityType
    {
        DeliveryOrder,
        Ride,
        IikoDeliveryOrders = DeliveryOrder,
        Deliveries = Ride,
        DeliveryOrderTransportRide = Ride
    }

    public record NotifyEntityChangedRequest(FrontSyncEntityType ChangedEntity, long? FrontRevision, bool ResponseExpected = true);

    public class NotifyEntityChangedResponse
    {
        public long StartRevision { get; set; }
    }
}

namespace iikoTransport.SyncService.Contracts.Front.Incoming
{
    public class SendEntityUpdatesRequest
    {
        public FrontSyncEntityType EntityType { get; set; }
        public long StartRevision { get; set; }
    }
}
