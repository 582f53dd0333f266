/*
 * Holds the outcome of a full order update: the transport order, the entities found inconsistent
 * and an optional error code, from which a message and a fixed description are derived.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate
{
    using System.ComponentModel;
    using global::iikoTransport.OrdersService.Contracts.Front.Outcoming;
    using Exceptions;

    public sealed class FullOrderUpdateResult
    {
        /// <summary>
        /// Message is set only when an error code is given. Any code other than the two
        /// inconsistency codes makes the constructor throw InvalidEnumArgumentException.
        /// </summary>
        public FullOrderUpdateResult(UpdateOrderRequest transportOrder, UpdatingEntity[] inconsistentEntities, ErrorCode? errorCode = null)
        {
            TransportOrder = transportOrder;
            InconsistentEntities = inconsistentEntities;
            ErrorCode = errorCode;
            if (errorCode != null)
                Message = CreateMessage(errorCode.Value);
        }

        public UpdateOrderRequest TransportOrder { get; }

        public UpdatingEntity[] InconsistentEntities { get; }

        public ErrorCode? ErrorCode { get; }

        public string Message { get; }

        /// <summary>
        /// Description is non-null exactly when ErrorCode has a value, so a successful result has
        /// both Message and Description null.
        /// </summary>
        public string Description => ErrorCode.HasValue ? "Validation after full update operation failed" : null;

        private static string CreateMessage(ErrorCode errorCode)
        {
            switch (errorCode)
            {
                case Exceptions.ErrorCode.MayBeInconsistentUpdates:
                    return "Error occured during validation procedure, order may contain inconsistent updates";
                case Exceptions.ErrorCode.InconsistentUpdates:
                    return "Order contains inconsistent updates";
                default:
                    throw new InvalidEnumArgumentException(nameof(errorCode), (int) errorCode, typeof(ErrorCode));
            }
        }
    }
}
