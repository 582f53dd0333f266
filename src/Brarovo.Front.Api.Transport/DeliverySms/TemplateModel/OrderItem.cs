/*
 * Describes one order line: its product, amount, prices and sums, cooking time, status, a deleted
 * flag, a comment and its modifiers. The full constructor requires a product and a modifier list;
 * the parameterless one leaves both null.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class OrderItem
    {
        private readonly Guid id;
        private readonly Product product;
        /// <summary>
        /// Amount, price, cost and result sum are stored independently. None is computed from
        /// another; for example, Cost is not derived as Amount times Price.
        /// </summary>
        private readonly decimal amount;
        private readonly decimal price;
        private readonly decimal cost;
        private readonly decimal resultSum;
        private readonly TimeSpan? cookingTime;
        private readonly OrderItemStatus status;
        /// <summary>
        /// A set flag removes nothing here, so readers that total or list items must check it
        /// themselves.
        /// </summary>
        private readonly bool deleted;
        private readonly string comment;
        private readonly List<OrderItemModifier> modifiers;

        public OrderItem()
        {
        }

        public OrderItem(Guid id,
						 Product product,
						 decimal amount,
						 decimal price,
						 decimal cost,
						 decimal resultSum,
						 TimeSpan? cookingTime,
						 OrderItemStatus status,
						 bool deleted,
                         string comment,
						 List<OrderItemModifier> modifiers)
        {
            if (product == null)
            {
                throw new ArgumentNullException("product");
            }

            // An empty modifier list is accepted; only null is refused.
            if (modifiers == null)
            {
                throw new ArgumentNullException("modifiers");
            }

            this.id = id;
            this.product = product;
            this.amount = amount;
            this.price = price;
            this.cost = cost;
            this.resultSum = resultSum;
            this.cookingTime = cookingTime;
            this.status = status;
            this.deleted = deleted;
            this.comment = comment;
            this.modifiers = modifiers;
        }

        public Guid Id
        {
            get { return id; }
        }

        public Product Product
        {
            get { return product; }
        }

        public decimal Amount
        {
            get { return amount; }
        }

        public decimal Price
        {
            get { return price; }
        }

        public decimal Cost
        {
            get { return cost; }
        }

        public decimal ResultSum
        {
            get { return resultSum; }
        }

        public TimeSpan? CookingTime
        {
            get { return cookingTime; }
        }

        public OrderItemStatus Status
        {
            get { return status; }
        }

        public bool Deleted
        {
            get { return deleted; }
        }

        public string Comment
        {
            get { return comment; }
        }

        /// <summary>
        /// Exposed as IEnumerable even though it is stored as a List, which hides the List members
        /// unless the caller casts. The same list object is returned, not a copy.
        /// </summary>
        public IEnumerable<OrderItemModifier> Modifiers
        {
            get { return modifiers; }
        }

        /// <summary>
        /// Nested as OrderItem.OrderItemStatus, with implicit values 0 to 4 in the listed order and
        /// Added as the default.
        /// </summary>
        public enum OrderItemStatus
        {
            Added,
            PrintedNotCooking,
            CookingStarted,
            CookingCompleted,
            Served,
        }
    }
}
