/*
 * Handles a request to initialise table orders named by POS order IDs: it logs the requested IDs
 * and gives InitTableOrderHelper a filter, so each matching order without an external ID gets one.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.TableOrders
{
    public class InitTableOrderByPosOrderProcessor : CommandProcessor<InitTableOrderByPosOrderRequest>
    {
        public InitTableOrderByPosOrderProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
        {
        }

        protected override void Process(InitTableOrderByPosOrderRequest request, CommandContextLogger log)
        {
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (log is null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            log.Info($"Start init order on POS order IDs: {string.Join(",", request.PosOrderIds)}.");

            // Matches orders whose Id is in PosOrderIds and skips banquet orders; true is passed
            // for includeDeleted, so deleted orders can match too.
            InitTableOrderHelper.InitTableOrders(
                order => request.PosOrderIds.Contains(order.Id) && !order.IsBanquetOrder, log, true);
        }
    }
}
