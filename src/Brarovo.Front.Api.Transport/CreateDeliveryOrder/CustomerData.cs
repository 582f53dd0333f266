/*
 * An immutable holder that pairs a client stub with the customer's name and id, all set once in
 * the constructor.
 */
#region

using System;
using Brarovo.Front.Api.Editors.Stubs;

#endregion

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    public sealed class CustomerData
    {
        public CustomerData(IClientStub customer, string customerName, Guid customerId)
        {
            Customer = customer;
            CustomerName = customerName;
            CustomerId = customerId;
        }

        public IClientStub Customer { get; }

        public string CustomerName { get; }

        public Guid CustomerId { get; }
    }
}
