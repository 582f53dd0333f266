/*
 * Pairs an order item with the modifiers whose amounts should change, each carrying its target
 * amount. Both constructors reject null references.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate
{
    using System;
    using Brarovo.Front.Api.Data.Orders;

    /// <summary>
    /// The class constraint allows any reference type as the item. An empty modifiers array is
    /// accepted, but null is not.
    /// </summary>
    public class OrderItemToChangeAmount<T> where T : class
    {
        public OrderItemToChangeAmount(T orderItem, ModifierToChangeAmount[] modifiers)
        {
            OrderItem = orderItem ?? throw new ArgumentNullException(nameof(orderItem));
            Modifiers = modifiers ?? throw new ArgumentNullException(nameof(modifiers));
        }

        public T OrderItem { get; }

        public ModifierToChangeAmount[] Modifiers { get; }
    }

    public class ModifierToChangeAmount
    {
        public ModifierToChangeAmount(IOrderModifierItem modifier, int newAmount)
        {
            Modifier = modifier ?? throw new ArgumentNullException(nameof(modifier));
            // NewAmount is stored as given, with no range check, so zero or negative values pass
            // through.
            NewAmount = newAmount;
        }

        public IOrderModifierItem Modifier { get; }

        public int NewAmount { get; }
    }
}
