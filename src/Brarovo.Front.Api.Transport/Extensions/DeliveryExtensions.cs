/*
 * Translates a delivery's status into the SMS sending event recorded for it, and groups statuses
 * into front-side stages. Several statuses map to one event, and an unlisted status raises
 * ArgumentOutOfRangeException rather than falling back to a default.
 */
using System;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.Transport.Extensions
{
    internal static class DeliveryExtensions
    {
        public static DeliverySmsSendingEventType GetDeliverySmsSendingEventType(this IDeliveryOrder delivery)
        {
            if (delivery == null)
            {
                throw new ArgumentNullException(nameof(delivery));
            }
            
            // Statuses are grouped in pairs: Waiting and ReadyForDispatch both give
            // ConfirmedOnFront, and Deleted and Cancelled both give DeletedOnFront.
            switch (delivery.DeliveryStatus)
            {
                case DeliveryStatus.Unconfirmed:
                    return DeliverySmsSendingEventType.Unprocessed;
                case DeliveryStatus.Confirmed:
                case DeliveryStatus.New:
                    return DeliverySmsSendingEventType.ConfirmedOnServer;
                case DeliveryStatus.Waiting:
                case DeliveryStatus.ReadyForDispatch:
                    return DeliverySmsSendingEventType.ConfirmedOnFront;
                case DeliveryStatus.Cooking:
                case DeliveryStatus.CookingStarted:
                    return DeliverySmsSendingEventType.CookingOnFront;
                case DeliveryStatus.CookingCompleted:
                case DeliveryStatus.ReadyForSending:
                    return DeliverySmsSendingEventType.CookingCompletedOnFront;
                case DeliveryStatus.OnWay:
                    return DeliverySmsSendingEventType.OnWayOnFront;
                case DeliveryStatus.Delivered:
                    return DeliverySmsSendingEventType.DeliveredOnFront;
                case DeliveryStatus.Closed:
                    return DeliverySmsSendingEventType.ClosedOnFront;
                case DeliveryStatus.Deleted:
                case DeliveryStatus.Cancelled:
                    return DeliverySmsSendingEventType.DeletedOnFront;
                default:
                    // Reached by any DeliveryStatus value not listed above.
                    throw new ArgumentOutOfRangeException(nameof(delivery), "Unexpected delivery status: " + delivery.DeliveryStatus);
            }
        }
        
        /// <summary>
        /// True for the statuses that map to ConfirmedOnServer and CookingOnFront, plus Waiting.
        /// ReadyForDispatch is not included, although it maps to the same event as Waiting.
        /// </summary>
        public static bool IsFrontNewStatus(this DeliveryStatus deliveryStatus)
        {
            return deliveryStatus == DeliveryStatus.Confirmed || deliveryStatus == DeliveryStatus.New || deliveryStatus == DeliveryStatus.Waiting || deliveryStatus == DeliveryStatus.Cooking || deliveryStatus == DeliveryStatus.CookingStarted;
        }

        /// <summary>
        /// Matches exactly the statuses that map to CookingCompletedOnFront.
        /// </summary>
        public static bool IsFrontWaitingStatus(this DeliveryStatus deliveryStatus)
        {
            return deliveryStatus == DeliveryStatus.CookingCompleted || deliveryStatus == DeliveryStatus.ReadyForSending;
        }
    }
}
