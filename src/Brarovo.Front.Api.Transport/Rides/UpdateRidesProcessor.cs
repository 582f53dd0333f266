/*
 * Applies ride updates pushed from the transport service to the front. For each change it may
 * update the ride status, set the external id and record the external courier's name, trimmed
 * phone and car description. When a courier heads to the restaurant, the ride's delivery orders
 * are also marked delivered. A summary line is logged after all changes.
 */
using System;
using iikoTransport.EmployeesService.Contracts.Front;
using iikoTransport.EmployeesService.Contracts.Front.ToFront;
using iikoTransport.Logging.Events;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Extensions;

namespace Brarovo.Front.Api.Transport.Rides
{
    /// <summary>
    /// Обработчик комманды "UpdateRides".
    /// </summary>
    public class UpdateRidesProcessor : CommandProcessor<UpdateRidesRequest>
    {
        #region pub
        /// <summary>
        /// Создает экземпляр класса <see cref="UpdateRidesProcessor"/>.
        /// </summary>
        public UpdateRidesProcessor(IMessagesQueueManager messagesQueueManager)
            : base(messagesQueueManager)
        {

        }
        #endregion

        #region prot
        protected override void Process(UpdateRidesRequest request, CommandContextLogger log)
        {
            foreach (var change in request.Changes)
            {
                // Status, external id and driver info are handled independently, and each part
                // present in a change is applied.
                if (change.Status.HasValue)
                {
                    var details = change.StatusDetails.LocalizeRideError();
                    PluginContext.Log.Info($"ChangeRideStatus {change.Id} / {change.ExternalId} {change.Status} {details}");
                    // A failed status change is only logged as a warning, so the remaining steps
                    // for this change and later changes still run.
                    try
                    {
                        var credentials = PluginContext.Operations.GetCredentials();
                        PluginContext.Operations.ChangeRideStatus(change.Id, change.Status.Value.Convert(), details, credentials);
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Warn("Failed to change ride status: " + e.Message);
                    }

                    // This check does not depend on whether the status change above succeeded. An
                    // exception in SetOrderDelivered is not caught and stops processing of the
                    // remaining changes.
                    if (change.Status == RideStatus.CourierHeadingToRestaurant)
                    {
                        var credentials = PluginContext.Operations.GetCredentials();
                        foreach (var orderId in change.OrderIds)
                        {
                            SetOrderDelivered(orderId, credentials);
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(change.ExternalId))
                {
                    PluginContext.Log.Info($"ChangeRideExternalId {change.Id} / {change.ExternalId}");
                    PluginContext.Operations.ChangeRideExternalId(change.Id, change.ExternalId);
                }

                if (change.DriverInfo != null)
                {
                    var driverInfo = change.DriverInfo;
                    var carInfo = $"{driverInfo.CarModel} {driverInfo.CarNumber}";
                    var courierPhone = TrimPhone(driverInfo.Phone);

                    PluginContext.Log.Info($"ChangeRideExternalCouier {change.Id} / {change.ExternalId} / {driverInfo.Name} / {courierPhone} / {carInfo}");

                    var credentials = PluginContext.Operations.GetCredentials();
                    PluginContext.Operations.ChangeRideExternalCourier(change.Id, driverInfo.Name, courierPhone, carInfo, credentials);
                }
            }

            var logInfo = "UpdateRides";

            if (!String.IsNullOrWhiteSpace(request.LogInfo))
                logInfo += " Info:" + request.LogInfo;

            PluginContext.Log.Info(logInfo);
        }

        private static string TrimPhone(string phone)
        {
            // Keeps only the text before the first space, so "555 ext 2" becomes "555". A phone
            // with no space is returned as is, without logging.
            var pos = phone.IndexOf(' ');
            if (pos == -1)
                return phone;

            var trimmedPhone = phone.Substring(0, pos);
            PluginContext.Log.Info("Courier phone trimmed: " + phone + " -> " + trimmedPhone);
            return trimmedPhone;
        }

        private void SetOrderDelivered(Guid orderId, ICredentials credentials)
        {
            var deliveryOrder = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
            var edit = PluginContext.Operations.CreateEditSession();
            edit.SetDeliveryDelivered(deliveryOrder);
            // The actual delivery time is the local clock at processing time. It is set in the
            // same edit session as the delivered flag so both are submitted together, and the
            // front is notified only after submission.
            edit.ChangeDeliveryActualDeliverTime(DateTime.Now, deliveryOrder);
            PluginContext.Operations.SubmitChanges(edit, credentials);
            PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(deliveryOrder.Number, deliveryOrder.ExpectedDeliverTime);
        }
        #endregion
    }
}
