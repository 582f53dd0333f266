/*
 * Reports whether delivery settings have at least one non-empty SMS notification template.
 */
using System;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.Transport.DeliverySms.Extensions
{
    internal static class DeliverySettingsExtensions
    {
        public static bool IsAnySmsNotificationEnabled(this IDeliverySettings deliverySettings)
        {
            if (deliverySettings == null)
            {
                throw new ArgumentNullException("deliverySettings");
            }

            // Returns true as soon as any of the ten templates (the sum-change one and the nine
            // status-change ones) is neither null nor empty. The checks short-circuit from left to
            // right. SmsNotificationTemplates must not be null, because it is read without a
            // check. A template holding only spaces counts as filled, since IsNullOrEmpty does not
            // trim.
            return !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.SumChange)
                   || !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.ChangeToUnconfirmedStatus)
                   || !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.ChangeToNewStatus)
                   || !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.ChangeToWaitingStatus)
                   || !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.ChangeToCookingStartedStatus)
                   || !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.ChangeToCookingCompletedStatus)
                   || !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.ChangeToOnWayStatus)
                   || !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.ChangeToDeliveredStatus)
                   || !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.ChangeToClosedStatus)
                   || !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.ChangeToCancelledStatus);
        }
    }
}
