/*
 * Immutable holder that pairs a front order cooking item with an amount and a position id; all
 * three are set once by the constructor and exposed read-only.
 */
using System;
using Brarovo.Front.Api.Editors.Stubs;

namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate
{
    public class ItemToSplit
    {
        public ItemToSplit(IOrderCookingItemStub frontOrderItem, decimal amount, Guid positionId)
        {
            FrontOrderItem = frontOrderItem;
            Amount = amount;
            PositionId = positionId;
        }

        public IOrderCookingItemStub FrontOrderItem { get; }
        public decimal Amount { get; }
        public Guid PositionId { get; }
    }
}
