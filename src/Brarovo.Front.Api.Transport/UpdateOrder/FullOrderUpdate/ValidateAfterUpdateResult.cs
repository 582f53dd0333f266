/*
 * Immutable result of a check made after an update: a success flag, the update request, and the
 * entities listed as inconsistent, all set once by the constructor and exposed read-only.
 */
using iikoTransport.OrdersService.Contracts.Front.Outcoming;

namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate
{
    public class ValidateAfterUpdateResult
    {
        public ValidateAfterUpdateResult(
            bool success,
            UpdateOrderRequest transportOrder,
            UpdatingEntity[] inconsistentEntities)
        {
            Success = success;
            TransportOrder = transportOrder;
            InconsistentEntities = inconsistentEntities;
        }

        public bool Success { get; }
        public UpdateOrderRequest TransportOrder { get; }
        public UpdatingEntity[] InconsistentEntities { get; }
    }
}
