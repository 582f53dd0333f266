/*
 * Describes an order by id, number, status, open, bill and close times, money sums, and lists of
 * order items and payments. The full constructor requires both lists but keeps them by reference,
 * so their contents stay changeable through the properties. The parameterless constructor leaves
 * both lists null.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class OrderInfo
    {
        /// <summary>
        /// The four money values are stored as given. Nothing here checks that ResultSum or
        /// ProcessedPaymentsSum relate to FullSum, or to the item and payment totals.
        /// </summary>
        private readonly decimal changeSum;
        private readonly decimal fullSum;
        private readonly Guid id;
        private readonly decimal resultSum;
        private readonly OrderStatus status;
        /// <summary>
        /// OpenTime always holds a value. BillTime and CloseTime are nullable and are not checked
        /// against it.
        /// </summary>
        private readonly DateTime openTime;
        private readonly DateTime? billTime;
        private readonly DateTime? closeTime;
        private readonly int number;
        private readonly decimal processedPaymentsSum;
        private readonly List<OrderItem> items;
        private readonly List<PaymentItem> paymentItems;
        
        public OrderInfo()
        {
        }

        /// <summary>
        /// The parameter order is fullSum, resultSum, changeSum, which differs from the field
        /// order. Positional callers must follow this list.
        /// </summary>
        public OrderInfo(Guid id,
                         decimal fullSum,
                         decimal resultSum,
                         decimal changeSum,
                         OrderStatus status,
                         DateTime openTime,
                         DateTime? billTime,
                         DateTime? closeTime,
                         int number,
                         decimal processedPaymentsSum,
                         List<OrderItem> items,
                         List<PaymentItem> paymentItems)
        {
            // Both lists are checked before any field is set. An empty list passes, so an order
            // with no items or no payments is accepted.
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }

            if (paymentItems == null)
            {
                throw new ArgumentNullException("paymentItems");
            }

            this.id = id;
            this.fullSum = fullSum;
            this.resultSum = resultSum;
            this.changeSum = changeSum;
            this.status = status;
            this.openTime = openTime;
            this.billTime = billTime;
            this.closeTime = closeTime;
            this.number = number;
            this.processedPaymentsSum = processedPaymentsSum;
            this.items = items;
            this.paymentItems = paymentItems;
        }

        public Guid Id
        {
            get { return id; }
        }

        public decimal FullSum
        {
            get { return fullSum; }
        }

        public decimal ResultSum
        {
            get { return resultSum; }
        }

        public decimal ChangeSum
        {
            get { return changeSum; }
        }

        public OrderStatus Status
        {
            get { return status; }
        }

        public DateTime OpenTime
        {
            get { return openTime; }
        }

        public DateTime? BillTime
        {
            get { return billTime; }
        }

        public DateTime? CloseTime
        {
            get { return closeTime; }
        }

        public int Number
        {
            get { return number; }
        }

        public decimal ProcessedPaymentsSum
        {
            get { return processedPaymentsSum; }
        }

        public List<OrderItem> Items
        {
            get { return items; }
        }

        public List<PaymentItem> PaymentItems
        {
            get { return paymentItems; }
        }

        /// <summary>
        /// Nested as OrderInfo.OrderStatus, with implicit values 0 to 3 and New first, so a default
        /// instance reports New.
        /// </summary>
        public enum OrderStatus
        {
            New,
            Bill,
            Closed,
            Deleted
        }
    }
}
