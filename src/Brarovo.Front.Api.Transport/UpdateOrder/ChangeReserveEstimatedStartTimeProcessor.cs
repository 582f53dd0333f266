/*
 * Moves the estimated start time of a reserve or banquet that is still in status New. Inside a
 * continuous operation it loads the reserve, checks its status through ReservesOperationsHelper
 * and records the new time in an edit session. Only when the session reports changes does it
 * submit, reload the reserve, notify the front and upload the reserve update. Any exception is
 * logged with the request and rethrown.
 */
using System;

using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.Utils;

using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Framework;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Reserves;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
    public sealed class ChangeReserveEstimatedStartTimeProcessor : CommandProcessor<ChangeReserveEstimatedStartTimeRequest>
    {
        private readonly OrderConverter converter = new OrderConverter();

        public ChangeReserveEstimatedStartTimeProcessor(IMessagesQueueManager messagesQueueManager)
            : base(messagesQueueManager)
        {
        }

        protected override void Process(ChangeReserveEstimatedStartTimeRequest request, CommandContextLogger log)
        {
            if(request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if(log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(operationService =>
            {
                log.Info("Start changing estimated start time of reserve/banquet.");
                try
                {
                    // Получаем необходимые объекты
                    var reserveId = request.ReserveId;
                    IReserve reserve = operationService.GetRequiredReserve(reserveId);
                    // Any status other than New throws here, before an edit session is created,
                    // and the catch below logs the exception and rethrows it.
                    ReservesOperationsHelper.ValidateOnlyNewReserveOperation(reserve);

                    // Меняем датувремя прихода резерва/банкета на новое
                    IEditSession editSession = operationService.CreateEditSession();
                    editSession.ChangeReserveEstimatedStartTime(request.NewEstimatedStartTime, reserve);

                    // Если были изменения - сохраняем их и выгружаем обновление резерва/банкета
                    if(editSession.HasChanges)
                    {
                        ICredentials credentials = operationService.GetCredentials();
                        operationService.SubmitChanges(editSession, credentials);

                        // The reserve is read again after the submit, so the notification and the
                        // upload use the saved state and not the instance loaded before the
                        // change.
                        reserve = operationService.GetRequiredReserve(reserveId);
                        // The helper sends a banquet notification with the order number when the
                        // reserve is a banquet that has an order, and a reserve notification
                        // otherwise. Both carry the start time and the table numbers.
                        ReservesOperationsHelper.PostReserveChangedNotificationToFront(reserve);

                        // Так как идет работа только с резервом, то CorrelationId не указывается
                        MessagesQueueManager.UploadReserveUpdate(reserve);
                    }
                }
                catch(Exception e)
                {
                    log.Warn($"Cannot change estimated start time of reserve/banquet: [Request: {request.ToJson()}, Exception: {e}].");
                    throw;
                }

                // When the session had no changes, this message is still written, even though
                // nothing was submitted, notified or uploaded.
                log.Info($"Finish changing estimated start time of reserve/banquet: [{nameof(request.ReserveId)}: {request.ReserveId}, {nameof(request.NewEstimatedStartTime)}: {request.NewEstimatedStartTime}].");
            });
        }
    }
}
