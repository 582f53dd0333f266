/*
 * Handles a CancelReserve command inside one continuous operation. It loads the reserve and checks
 * that it may still be operated on. For a banquet it clears payments and uncommitted items, then
 * cancels the reserve with the converted reason. Finally it notifies the front and queues a
 * reserve update tagged with the command's correlation id. Any failure is logged as a warning with
 * the serialized request and rethrown.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Payments;
using iikoTransport.OrdersService.Contracts.Front;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Extensions;
using iikoTransport.Utils;

namespace Brarovo.Front.Api.Transport.Reserves
{
    /// <summary>
    /// Обработчик комманды "CancelReserve".
    /// </summary>
    public sealed class CancelReserveProcessor : CommandProcessor<CancelReserveRequest>
    {
        #region Fields

        /// <summary>
        /// One converter per processor, used only by ProcessBanquet to delete payments and
        /// uncommitted order items.
        /// </summary>
        private readonly OrderConverter converter = new OrderConverter();

        #endregion

        #region Constructor

        /// <summary>
        /// Создать экземпляр класса <see cref="CancelReserveProcessor"/>.
        /// </summary>
        /// <param name="messagesQueueManager">Объект реализующий IMessagesQueueManager.</param>
        public CancelReserveProcessor(IMessagesQueueManager messagesQueueManager)
            : base(messagesQueueManager)
        {
        }

        #endregion

        #region Protected

        protected override void Process(CancelReserveRequest request, CommandContextLogger log)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            log.Info("Start cancelling reserve.");

            try
            {
                // All steps use the operationService supplied to this callback, and the
                // credentials fetched at its start are reused for the banquet edits and the
                // cancel.
                PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(operationService =>
                {
                    var visitorCredentials = operationService.GetCredentials();

                    var reserve = operationService.GetReserveById(request.ReserveId);
                    ReservesOperationsHelper.ValidateOnlyNewReserveOperation(reserve);

                    // Banquet cleanup must run before CancelReserve, and its result replaces the
                    // local reserve because a submitted edit leaves the earlier instance stale.
                    reserve = ProcessBanquet(reserve, operationService, visitorCredentials);

                    operationService.CancelReserve(reserve, OrderConverter.Convert(request.CancelReason), visitorCredentials);

                    ReservesOperationsHelper.PostReserveCancelNotificationToFront(reserve);
                    MessagesQueueManager.UploadReserveUpdate(reserve, log.CorrelationId);
                });
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("Cannot cancel reserve: [Request: {0}, Exception: {1}].", request.ToJson(), ex));
                // Rethrown so the command pipeline still sees the failure; the finish log line
                // below is reached only on success.
                throw;
            }

            log.Info(string.Format("Finish cancelling reserve: [ReserveId: {0}].", request.ReserveId));
        }

        #endregion

        #region Private

        /// <summary>
        /// Обработать банкет.
        /// </summary>
        /// <param name="reserve">Объект <see cref="IReserve"/>.</param>
        /// <param name="operationService">Объект <see cref="IOperationService"/>.</param>
        /// <param name="credentials">Данные пользователя.</param>
        /// <returns>Объект <see cref="IReserve"/>.</returns>
        private IReserve ProcessBanquet(IReserve reserve, IOperationService operationService, ICredentials credentials)
        {
            var order = reserve.Order;
            // Ordinary reserves, and banquets without an order, are returned unchanged and no edit
            // session is created.
            if (!reserve.IsBanquet || order == null)
            {
                return reserve;
            }

            var edit = operationService.CreateEditSession();

            if (order.Payments.Any())
            {
                // DeletePayments returns the order to keep using, so the item deletion below works
                // on that returned instance.
                order = converter.DeletePayments<IOrder>(operationService, edit, order, credentials);
            }

            converter.DeleteOrderItemsNonCommited(order, edit);

            // If neither step recorded a change, nothing is submitted and the original reserve is
            // returned without a reload.
            if (edit.HasChanges)
            {
                operationService.SubmitChanges(edit, credentials);
                reserve = operationService.GetReserveById(reserve.Id);
            }

            return reserve;
        }

        #endregion
    }
}
