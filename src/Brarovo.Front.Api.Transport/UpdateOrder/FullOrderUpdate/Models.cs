/*
 * Holds immutable models for applying a full order update. ApplyChangesResult pairs the resulting
 * order with a flag for failed prepayment processing. ComboToChangeAmount groups a combo's new
 * amount with its product, compound and component item entries. The extension gathers the ids of
 * every item that such combos touch. All reference arguments are checked in the constructors, so a
 * null one throws ArgumentNullException.
 */
namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate;

using System;
using System.Collections.Generic;
using System.Linq;

using Data.Common;
using Data.Orders;

public class ApplyChangesResult(
    IDeliveryOrder order,
    bool processPrepaymentsFailed)
{
    public IDeliveryOrder Order { get; } = order ?? throw new ArgumentNullException(nameof(order));
    public bool ProcessPrepaymentsFailed { get; } = processPrepaymentsFailed;
}

public class ComboToChangeAmount(
    IOrderCombo frontCombo,
    int newAmount,
    OrderItemToChangeAmount<IOrderProductItem>[] productItems,
    OrderItemToChangeAmount<IOrderCompoundItem>[] compoundItems,
    OrderItemToChangeAmount<IOrderCompoundItemComponent>[] compoundItemsComponents)
{
    public IOrderCombo FrontCombo { get; } = frontCombo ?? throw new ArgumentNullException(nameof(frontCombo));
    public int NewAmount { get; } = newAmount;
    public OrderItemToChangeAmount<IOrderProductItem>[] ProductItems { get; } = productItems ?? throw new ArgumentNullException(nameof(productItems));
    public OrderItemToChangeAmount<IOrderCompoundItem>[] CompoundItems { get; } = compoundItems ?? throw new ArgumentNullException(nameof(compoundItems));
    public OrderItemToChangeAmount<IOrderCompoundItemComponent>[] CompoundItemsComponents { get; } = compoundItemsComponents ?? throw new ArgumentNullException(nameof(compoundItemsComponents));
}

public static class ComboExtensions
{
    public static HashSet<Guid> GetOrderItemsIds(this ComboToChangeAmount[] combosToChangeAmount)
    {
        // Takes OrderItem.Id from every product, compound and component entry of every combo;
        // Union drops duplicates, so an item id shared by two combos appears once. On a null array
        // the ?. ends the whole chain, and ?? returns an empty set.
        return combosToChangeAmount?.SelectMany(combo => combo.ProductItems.Select(pi => pi.OrderItem.Id))
            .Union(combosToChangeAmount.SelectMany(combo => combo.CompoundItems.Select(pi => pi.OrderItem.Id)))
            .Union(combosToChangeAmount.SelectMany(combo => combo.CompoundItemsComponents.Select(pi => pi.OrderItem.Id))).ToHashSet()
               ?? [];
    }
}
