/*
 * Handles a command that moves a reserve or banquet to a new set of tables. Inside one continuous
 * operation it loads the reserve and accepts it only in New status. It resolves every requested
 * table id and fails if any is missing. Table changes are then recorded for the reserve and, when
 * the reserve has an order, for that order. Only when the edit session holds changes does it
 * submit them, reload the reserve, notify the front and queue a reserve update with the
 * correlation id.
 */
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Organization.Sections;
using System;
using System.Collections.Generic;
using System.Linq;
using iikoTransport.OrdersService.Contracts.Front;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Extensions;
using iikoTransport.Utils;

namespace Brarovo.Front.Api.Transport.Reserves
{
    /// <summary>
    /// Обработчик команд <see cref="ChangeReserveTablesRequest"/>.
    /// </summary>
    public sealed class ChangeReserveTablesProcessor : CommandProcessor<ChangeReserveTablesRequest>
    {
        /// <summary>
        /// Создать экземпляр класса <see cref="ChangeReserveTablesProcessor"/>.
        /// </summary>
        /// <param name="messagesQueueManager">Объект реализующий IMessagesQueueManager.</param>
        public ChangeReserveTablesProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
        {
        }

        protected override void Process(ChangeReserveTablesRequest request, CommandContextLogger log)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            log.Info("Start changing reserve/banqute tables.");
            var reserveId = request.ReserveId;

            PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(operationService =>
            {
                var reserve = operationService.GetReserveById(reserveId);
                // Any status other than New rejects the request before tables are looked up or an
                // edit session is created.
                if (reserve.Status != ReserveStatus.New)
                {
                    throw new InvalidOperationException(string.Format("Unable to change tables for reserve/banqute in status {0}.", reserve.Status));
                }

                var tables = TryGetTables(operationService, request.TableIds);
                var edit = operationService.CreateEditSession();
                edit.ChangeReserveTables(tables, reserve);

                // When the reserve has an order, its tables change in the same edit session, so
                // reserve and order are submitted together.
                if (reserve.Order != null)
                {
                    edit.ChangeOrderTables(reserve.Order, tables);
                }

                if (edit.HasChanges)
                {
                    var visitorCredentials = operationService.GetCredentials();
                    operationService.SubmitChanges(edit, visitorCredentials);

                    reserve = operationService.GetReserveById(reserve.Id);
                    ReservesOperationsHelper.PostReserveChangedNotificationToFront(reserve);
                    MessagesQueueManager.UploadReserveUpdate(reserve, log.CorrelationId);
                }
            });

            log.Info(string.Format("Changing of reserve/banquete tables has finished: [ReserveId: {0}, TableIds {1}].", 
                request.ReserveId, request.TableIds));
        }

        private IReadOnlyList<ITable> TryGetTables(IOperationService operationService, Guid[] tableIds)
        {
            // Each id is looked up and nulls are dropped. The requested ids missing from the found
            // tables are then reported together. Example: for ids A, B and C where only B is not
            // found, the error lists B. A repeated id is looked up once per occurrence, so the
            // result can hold the same table twice.
            var results = tableIds.Select(id => operationService.TryGetTableById(id)).Where(table => table != null).ToList();
            var notFoundTableIds = tableIds.Except(results.Select(t => t.Id)).ToList();
            if (notFoundTableIds.Any())
            {
                throw new InvalidOperationException("The following tables were not found: " + string.Join(", ", notFoundTableIds));
            }

            return results.AsReadOnly();
        }
    }
}
