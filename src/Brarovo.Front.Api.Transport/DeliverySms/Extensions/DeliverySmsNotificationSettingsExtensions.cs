/*
 * Picks the SMS template text that matches a delivery event type from a set of notification
 * templates.
 */
using System;
using Brarovo.Front.Api.Data.Brd;

namespace Brarovo.Front.Api.Transport.DeliverySms.Extensions
{
    internal static class DeliverySmsNotificationSettingsExtensions
    {
        /// <summary>
        /// Returns the template string exactly as stored, with no null or empty check. An event
        /// with no configured text therefore yields null or an empty string rather than an
        /// exception.
        /// </summary>
        public static string GetTemplate(this DeliverySmsNotificationTemplates notificationTemplates, DeliverySmsSendingEventType deliveryStatus)
        {
            if (notificationTemplates == null)
            {
                throw new ArgumentNullException("notificationTemplates");
            }

            // Nine event types map one-to-one to template properties with the same names. Any
            // other value ends in ArgumentOutOfRangeException, so a new event type needs its own
            // case here before it can be looked up.
            switch (deliveryStatus)
            {
                case DeliverySmsSendingEventType.ChangeToUnconfirmedStatus:
                    return notificationTemplates.ChangeToUnconfirmedStatus;
                case DeliverySmsSendingEventType.ChangeToNewStatus:
                    return notificationTemplates.ChangeToNewStatus;
                case DeliverySmsSendingEventType.ChangeToCookingStartedStatus:
                    return notificationTemplates.ChangeToCookingStartedStatus;
                case DeliverySmsSendingEventType.ChangeToCookingCompletedStatus:
                    return notificationTemplates.ChangeToCookingCompletedStatus;
                case DeliverySmsSendingEventType.ChangeToWaitingStatus:
                    return notificationTemplates.ChangeToWaitingStatus;
                case DeliverySmsSendingEventType.ChangeToOnWayStatus:
                    return notificationTemplates.ChangeToOnWayStatus;
                case DeliverySmsSendingEventType.ChangeToDeliveredStatus:
                    return notificationTemplates.ChangeToDeliveredStatus;
                case DeliverySmsSendingEventType.ChangeToClosedStatus:
                    return notificationTemplates.ChangeToClosedStatus;
                case DeliverySmsSendingEventType.ChangeToCancelledStatus:
                    return notificationTemplates.ChangeToCancelledStatus;
                default:
                    throw new ArgumentOutOfRangeException("deliveryStatus");
            }
        }
    }
}
