/*
 * Describes one modifier on an order line: product name, amount, price, cost, result sum and a
 * deleted flag. Unlike the order line, it holds the product only by name. Its constructor checks
 * nothing, so any field may be null or zero.
 */
using System;

namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class OrderItemModifier
    {
        private readonly Guid id;
        /// <summary>
        /// A plain name string rather than a Product reference, so no other product details are
        /// available for a modifier.
        /// </summary>
        private readonly string productName;
        private readonly decimal amount;
        private readonly decimal price;
        private readonly decimal cost;
        private readonly decimal resultSum;
        /// <summary>
        /// A deleted modifier stays readable like any other, so readers must check this flag
        /// themselves.
        /// </summary>
        private readonly bool deleted;

        public OrderItemModifier()
        {
        }

        public OrderItemModifier(Guid id,
	                             string productName,
	                             decimal amount,
                                 decimal price,
	                             decimal cost,
	                             decimal resultSum,
	                             bool deleted)
        {
            this.id = id;
            this.productName = productName;
            this.amount = amount;
            this.price = price;
            this.cost = cost;
            this.resultSum = resultSum;
            this.deleted = deleted;
        }

        public Guid Id
        {
            get { return id; }
        }

        public string ProductName
        {
            get { return productName; }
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

        public bool Deleted
        {
            get { return deleted; }
        }
    }
}
