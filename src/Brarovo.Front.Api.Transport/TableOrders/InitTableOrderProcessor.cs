/*
 * Handles a table-order initialization command by building a predicate over existing orders. The
 * predicate is passed, with the logger and a false flag, to InitTableOrderHelper.InitTableOrders,
 * which does the actual work. Both arguments are checked for null before anything is logged.
 */
#region

using System;
using System.Linq;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;

#endregion

namespace Brarovo.Front.Api.Transport.TableOrders
{
    public class InitTableOrderProcessor : CommandProcessor<InitTableOrderRequest>
    {
        public InitTableOrderProcessor(IMessagesQueueManager messagesQueueManager)
                : base(messagesQueueManager)
        {
        }

        protected override void Process(InitTableOrderRequest request, CommandContextLogger log)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (log == null)
            {
                throw new ArgumentNullException(nameof(log));
            }

            log.Info($"Start init order on tables {string.Join(",", request.TableIds)}.");

            // The predicate captures request.TableIds. An order matches when it shares at least
            // one table with the request, so an order on tables A and B matches a request for B
            // and C.
            bool MatchesInitTableOrderConditions(IOrder order) =>
                order.Tables.Select(table => table.Id).Intersect(request.TableIds).Any() && // В заказе есть выбранные столы
                (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill) && // Заказ новый или по нему напечатан пречек
                !order.IsBanquetOrder; // Не должно быть банкета

            InitTableOrderHelper.InitTableOrders(MatchesInitTableOrderConditions, log, false);
        }
    }
}
