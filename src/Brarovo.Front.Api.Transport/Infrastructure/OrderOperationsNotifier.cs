/*
 * Turns order, delivery, reserve and banquet events into localized messages shown on the front
 * under the Transport caption. Each Post method fills a resource format string, then either passes
 * it to PostNotificationToFront or repeats that method's two steps inline: add the notification,
 * then beep if the host delivery settings ask for it. Errors and the entity-in-use warning are
 * shown without a beep.
 */
using Brarovo.Front.Api.Transport.Infrastructure.Notifications;
using Brarovo.Front.Localization.Resources;
using System;
using System.Linq;
using System.Media;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    /// <summary>
    /// Keeps no fields, so every call reads the host settings anew. The shared instance is reached
    /// through Instance.
    /// </summary>
    public sealed class OrderOperationsNotifier
    {
        public static OrderOperationsNotifier Instance { get; } = new OrderOperationsNotifier();

        /// <summary>
        /// BeepOnDeliveriesUpdate is read on each call, so a change in host settings applies to the
        /// next message.
        /// </summary>
        public void PostNotificationToFront(string message)
        {
            PluginContext.Operations.AddNotificationMessage(message, TransportLocalResources.Transport);
            if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
                SystemSounds.Beep.Play();
        }

        public void PostCreateDeliveryOrderNotificationToFront(int orderNumber, DateTime expectedDeliveryTime)
        {
            // Format argument 0 is the order number and argument 1 is the expected delivery time.
            // Their layout comes from the localized resource.
            string notificationMessage = string.Format(TransportLocalResources.DeliveryCreatedFrontNotificationMessageFormat, orderNumber, expectedDeliveryTime);
            PostNotificationToFront(notificationMessage);
        }

        public void PostCreateOrderNotificationToFront(int orderNumber, int[] orderedTables)
        {
            // Table numbers are joined with a comma and a space, so {3, 12} gives "3, 12". An
            // empty array gives an empty string, and a null array throws ArgumentNullException.
            string notificationMessage = string.Format(TransportLocalResources.OrderCreatedFrontNotificationMessageFormat, orderNumber, string.Join(", ", orderedTables));
            PostNotificationToFront(notificationMessage);
        }

        public void PostChangeDeliveryOrderNotificationToFront(int orderNumber, DateTime expectedDeliveryTime)
        {
            var notificationMessage = string.Format(TransportLocalResources.DeliveryChangedFrontNotificationMessageFormat, orderNumber, expectedDeliveryTime);
            PostNotificationToFront(notificationMessage);
        }

        public void PostChangeOrderNotificationToFront(int orderNumber)
        {
            var notificationMessage = string.Format(TransportLocalResources.OrderChangedFrontNotificationMessageFormat, orderNumber);
            PostNotificationToFront(notificationMessage);
        }

        public void PostErrorToFront(string message)
        {
            // Shown as an error with no beep, whatever the delivery settings say.
            PluginContext.Operations.AddErrorMessage(message, TransportLocalResources.Transport);
        }

        public void PostCreateReserveNotificationToFront(DateTime expectedDeliveryTime, int[] orderedTables)
        {
            var notificationMessage = string.Format(TransportLocalResources.ReserveCreatedFrontNotificationMessageFormat,
                                                    expectedDeliveryTime, string.Join(", ", orderedTables));
            // Same add-then-beep steps as PostNotificationToFront, written out inline.
            PluginContext.Operations.AddNotificationMessage(notificationMessage, TransportLocalResources.Transport);
            if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
                SystemSounds.Beep.Play();
        }
        
        public void PostCreateBanquetNotificationToFront(int orderNumber, DateTime expectedDeliveryTime, int[] orderedTables)
        {
            // Format arguments are the order number, the expected time and the joined tables, in
            // that order.
            var notificationMessage = string.Format(TransportLocalResources.BanquetCreatedFrontNotificationMessageFormat,
                                                    orderNumber, expectedDeliveryTime, string.Join(", ", orderedTables));
            PluginContext.Operations.AddNotificationMessage(notificationMessage, TransportLocalResources.Transport);
            if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
                SystemSounds.Beep.Play();
        }

        public void PostEntityAlreadyInUseNotificationToFront()
        {
            // Fixed resource text shown as a warning, with no beep.
            PluginContext.Operations.AddWarningMessage(TransportLocalResources.EntityAlreadyInUse, TransportLocalResources.Transport);
        }
        
        public void PostChangeReserveNotificationToFront(DateTime estimatedStartTime, int[] orderedTables)
        {
            // Uses the change format, and the time passed is the estimated start.
            var notificationMessage = string.Format(TransportLocalResources.ReserveChangedFrontNotificationMessageFormat,
                                                    estimatedStartTime, string.Join(", ", orderedTables));
            PluginContext.Operations.AddNotificationMessage(notificationMessage, TransportLocalResources.Transport);
            if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
                SystemSounds.Beep.Play();
        }
        
        public void PostChangeBanquetNotificationToFront(int orderNumber, DateTime estimatedStartTime, int[] orderedTables)
        {
            var notificationMessage = string.Format(TransportLocalResources.BanquetChangedFrontNotificationMessageFormat, orderNumber,
                                                    estimatedStartTime, string.Join(", ", orderedTables));
            PluginContext.Operations.AddNotificationMessage(notificationMessage, TransportLocalResources.Transport);
            if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
                SystemSounds.Beep.Play();
        }

        public void PostCancelReserveNotificationToFront(DateTime estimatedStartTime, int[] orderedTables)
        {
            // Same steps as reserve creation, using the cancellation format.
            var notificationMessage = string.Format(TransportLocalResources.ReserveCancelledFrontNotificationMessageFormat,
                                                    estimatedStartTime, string.Join(", ", orderedTables));
            PluginContext.Operations.AddNotificationMessage(notificationMessage, TransportLocalResources.Transport);
            if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
                SystemSounds.Beep.Play();
        }
        
        public void PostCancelBanquetNotificationToFront(int orderNumber,
                                                         DateTime estimatedStartTime, int[] orderedTables)
        {
            // Arguments follow the banquet creation order: number, start time, tables.
            var notificationMessage = string.Format(TransportLocalResources.BanquetCancelledFrontNotificationMessageFormat,
                                                    orderNumber, estimatedStartTime, string.Join(", ", orderedTables));
            PluginContext.Operations.AddNotificationMessage(notificationMessage, TransportLocalResources.Transport);
            if (PluginContext.Operations.GetHostDeliverySettings().BeepOnDeliveriesUpdate)
                SystemSounds.Beep.Play();
        }

        public void PostCancelDeliveryOrderNotificationToFront(int orderNumber, DateTime expectedDeliveryTime)
        {
            // Goes through PostNotificationToFront, so the beep rule applies here too.
            string notificationMessage = string.Format(TransportLocalResources.DeliveryCancelledFrontNotificationMessageFormat, orderNumber, expectedDeliveryTime);
            PostNotificationToFront(notificationMessage);
        }

        public void PostCancelOrderNotificationToFront(int orderNumber, int[] orderedTables)
        {
            // Tables are joined the same way as for order creation.
            string notificationMessage = string.Format(TransportLocalResources.OrderCancelledFrontNotificationMessageFormat, orderNumber, string.Join(", ", orderedTables));
            PostNotificationToFront(notificationMessage);
        }
    }
}
