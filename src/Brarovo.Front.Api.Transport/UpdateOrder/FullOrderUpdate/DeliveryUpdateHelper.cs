/*
 * Sorts the deletions in a full order update into entries to remove outright and entries whose
 * amount should only change. It matches request entries to the front order's items, compound items
 * and combos by position id. A deletion that still appears in the request's own order is treated
 * as an amount change, and one that does not is treated as a removal. Item splitting covers plain
 * products and compound items and skips ids in a caller-supplied set. Combo splitting collects the
 * combo's root items, compound components and modifiers that the request still carries. Progress
 * is logged through PluginContext.Log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate
{
    /// <summary>
    /// Holds no state of its own; every method is static and works only on its arguments, so the
    /// two public methods can be called in either order.
    /// </summary>
    public static class DeliveryUpdateHelper
    {
        /// <summary>
        /// Разделить продукты, связанные с элементом T (обычное блюдо или составное), на элементы для удаления и для уменьшения количества
        /// </summary>
        public static (OrderItem[], ItemToSplit[]) SplitItemsToDeleteAndToSplit(FullOrderUpdateRequest request, IDeliveryOrder order,
            HashSet<Guid> itemsIdsToChangeAmount)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            if (itemsIdsToChangeAmount == null)
            {
                throw new ArgumentNullException(nameof(itemsIdsToChangeAmount));
            }

            // With nothing to delete, both tuple members are null rather than empty arrays, so
            // callers must null-check each part before using it.
            if (request.Delete.HasItems() == false)
            {
                return (null, null);
            }

            PluginContext.Log.Info("Start split items to delete and to split");
            // Each pass reads only delete entries of its own request type, so a delete list
            // holding both kinds is covered by the two calls together. Within each pair, the first
            // array holds removals and the second holds splits.
            var (productItemsToRemove, productAllocationsToAmount) = SplitProductItems(request, order, itemsIdsToChangeAmount);
            var (compoundItemsToRemove, compoundAllocationsToAmount) = SplitCompoundItems(request, order, itemsIdsToChangeAmount);

            // Union keeps first-seen order, with products before compounds. It drops repeats under
            // the element types' default equality, so an entry reached by both passes appears
            // once.
            var allItemsToRemove = productItemsToRemove.Union(compoundItemsToRemove).ToArray();
            var allAllocationsToAmount = productAllocationsToAmount.Union(compoundAllocationsToAmount).ToArray();

            return (allItemsToRemove, allAllocationsToAmount);
        }

        /// <summary>
        /// Разделить комбо на комбо для удаления и для измениения количества
        /// </summary>
        public static (IOrderCombo[], ComboToChangeAmount[]) SplitCombosToDeleteAndToChangeAmount(FullOrderUpdateRequest request,
            IDeliveryOrder order)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            // Mirrors the item split: no combos to delete gives a pair of nulls, not empty arrays.
            if (request.Delete.HasCombos() == false)
            {
                return (null, null);
            }

            var combosToDelete = new List<IOrderCombo>();
            var combosToChangeAmount = new List<ComboToChangeAmount>();

            // These four arrays are built once and reused for every combo in the loop, so each
            // MakeComboToChangeAmount call searches the same snapshot.
            var frontProductItems = order.Items.OfType<IOrderProductItem>().ToArray();
            var requestProductItems = request.Order.Items.OfType<ProductOrderItem>().ToArray();

            var frontCompoundItems = order.Items.OfType<IOrderCompoundItem>().ToArray();
            var requestCompoundItems = request.Order.Items.OfType<CompoundOrderItem>().ToArray();

            foreach (var comboToDelete in request.Delete.Combos)
            {
                // A combo that the delete list names but the front order lacks is logged and
                // skipped, not treated as an error. Nothing is added to either result for it.
                var frontCombo = order.Combos.FirstOrDefault(combo => combo.Id == comboToDelete.Id);
                if (frontCombo == null)
                {
                    PluginContext.Log.Info($"Missing combo {comboToDelete.Id} in front order, skip");
                    continue;
                }

                // The request order's combo list may be null, and the null-conditional makes that
                // case count as a deletion. For example, combo X in the delete list and in the
                // request order with amount 2 becomes a change to 2. If X is absent from the
                // request order, the front combo goes to the delete list.
                var comboWithNewAmount = request.Order.Combos?.FirstOrDefault(requestCombo => requestCombo.Id == comboToDelete.Id);
                if (comboWithNewAmount != null)
                {
                    var comboToChangeAmount = MakeComboToChangeAmount(frontProductItems, frontCombo, requestProductItems, frontCompoundItems,
                        requestCompoundItems, comboWithNewAmount);
                    combosToChangeAmount.Add(comboToChangeAmount);
                    PluginContext.Log.Info($"Combo added to list for change amount: {comboToChangeAmount.FrontCombo.Id}," +
                                           $" new amount {comboToChangeAmount.NewAmount}");
                }
                else
                {
                    PluginContext.Log.Info($"Combo added to delete list: {comboToDelete.Id}, amount {comboToDelete.Amount}");
                    combosToDelete.Add(frontCombo);
                }
            }

            return (combosToDelete.ToArray(), combosToChangeAmount.ToArray());
        }

        #region Private methods

        /// <summary>
        /// Works like SplitProductItems, but keys every lookup on the primary component. Request
        /// and delete entries compare PrimaryComponent.PositionId, while front items compare
        /// PrimaryComponent.Id.
        /// </summary>
        static (OrderItem[], ItemToSplit[]) SplitCompoundItems(FullOrderUpdateRequest request, IDeliveryOrder order,
            HashSet<Guid> itemsIdsToChangeAmount)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            if (itemsIdsToChangeAmount == null)
            {
                throw new ArgumentNullException(nameof(itemsIdsToChangeAmount));
            }

            var itemsToRemove = new List<OrderItem>();
            var itemsToSplit = new List<ItemToSplit>();

            var frontItems = order.Items.OfType<IOrderCompoundItem>().ToArray();
            var requestItems = request.Order.Items.OfType<CompoundOrderItem>().ToArray();

            foreach (var compoundItemToDelete in request.Delete.Items.OfType<CompoundOrderItem>())
            {
                // A delete entry without a primary position id aborts the whole split with an
                // exception. No partial result is returned.
                if (!compoundItemToDelete.PrimaryComponent.PositionId.HasValue)
                {
                    throw new ArgumentNullException(nameof(compoundItemToDelete.PrimaryComponent.PositionId));
                }

                // Skip items splitted for combos
                if (itemsIdsToChangeAmount.Contains(compoundItemToDelete.PrimaryComponent.PositionId.Value))
                {
                    continue;
                }

                // Being listed for deletion while still present in the request order means the
                // amount is reduced rather than the item dropped. If the front order has no
                // matching compound, the entry ends up in neither list and nothing is logged.
                if (requestItems.FirstOrDefault(orderItem =>
                        compoundItemToDelete.PrimaryComponent.PositionId == orderItem.PrimaryComponent.PositionId) != null)
                {
                    var frontOrderCompoundItem =
                        frontItems.FirstOrDefault(orderItem => compoundItemToDelete.PrimaryComponent.PositionId == orderItem.PrimaryComponent.Id);
                    if (frontOrderCompoundItem != null)
                    {
                        PluginContext.Log.Info($"Created compound item to split: {compoundItemToDelete.PrimaryComponent.PositionId.Value}, " +
                                               $"amount {compoundItemToDelete.Amount}");
                        // Pairs the front item with the delete entry's amount and its position id.
                        var itemToSplit = new ItemToSplit(frontOrderCompoundItem, compoundItemToDelete.Amount,
                            compoundItemToDelete.PrimaryComponent.PositionId.Value);
                        itemsToSplit.Add(itemToSplit);
                    }
                }
                else
                {
                    PluginContext.Log.Info($"Compound item added to delete list: {compoundItemToDelete.PrimaryComponent.PositionId.Value}, " +
                                           $"amount {compoundItemToDelete.Amount}");
                    // The delete-list entry from the request is stored here, not a front order
                    // item.
                    itemsToRemove.Add(compoundItemToDelete);
                }
            }

            return (itemsToRemove.ToArray(), itemsToSplit.ToArray());
        }

        /// <summary>
        /// Classifies each product entry in the delete list. Entries whose position id is in the
        /// set are skipped; entries still in the request order become splits; all others become
        /// removals.
        /// </summary>
        static (OrderItem[], ItemToSplit[]) SplitProductItems(FullOrderUpdateRequest request, IDeliveryOrder order,
            HashSet<Guid> itemsIdsToChangeAmount)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            if (itemsIdsToChangeAmount == null)
            {
                throw new ArgumentNullException(nameof(itemsIdsToChangeAmount));
            }

            var itemsToRemove = new List<OrderItem>();
            var itemsToSplit = new List<ItemToSplit>();

            var frontItems = order.Items.OfType<IOrderProductItem>().ToArray();
            var requestItems = request.Order.Items.OfType<ProductOrderItem>().ToArray();

            foreach (var productItemToDelete in request.Delete.Items.OfType<ProductOrderItem>())
            {
                // A delete entry without a position id throws and stops the whole split. Entries
                // before it are not returned either.
                if (!productItemToDelete.PositionId.HasValue)
                {
                    throw new ArgumentNullException(nameof(productItemToDelete.PositionId));
                }

                // Skip items splitted for combos
                if (itemsIdsToChangeAmount.Contains(productItemToDelete.PositionId.Value))
                {
                    continue;
                }

                // Request items are matched by PositionId, while front items are matched by their
                // own Id. The comparisons use lifted nullable Guid equality, so a request item
                // with a null PositionId never matches.
                if (requestItems.FirstOrDefault(orderItem => productItemToDelete.PositionId == orderItem.PositionId) != null)
                {
                    // When the front order has no product with this id, the entry is dropped from
                    // both results without a log line.
                    var frontOrderProductItem = frontItems.FirstOrDefault(orderItem => productItemToDelete.PositionId == orderItem.Id);
                    if (frontOrderProductItem != null)
                    {
                        PluginContext.Log.Info($"Created product item to split: {productItemToDelete.PositionId.Value}, " +
                                               $"amount {productItemToDelete.Amount}");
                        var itemToSplit = new ItemToSplit(frontOrderProductItem, productItemToDelete.Amount,
                            productItemToDelete.PositionId.Value);
                        itemsToSplit.Add(itemToSplit);
                    }
                }
                else
                {
                    PluginContext.Log.Info($"Product item added to delete list: {productItemToDelete.PositionId.Value}, " +
                                           $"amount {productItemToDelete.Amount}");
                    // As with compounds, the request's delete entry is what goes on the removal
                    // list.
                    itemsToRemove.Add(productItemToDelete);
                }
            }

            return (itemsToRemove.ToArray(), itemsToSplit.ToArray());
        }

        /// <summary>
        /// Builds the change-amount record for one combo. The combo's root items are the front
        /// product and compound items whose Id appears among the values of OrderRootItemsByGroups,
        /// whatever group key they sit under.
        /// </summary>
        static ComboToChangeAmount MakeComboToChangeAmount(IOrderProductItem[] orderProductItems, IOrderCombo orderCombo,
            ProductOrderItem[] requestProductItems, IOrderCompoundItem[] orderCompoundItems, CompoundOrderItem[] requestCompoundItems,
            Combo comboWithNewAmount)
        {
            if (orderProductItems == null)
            {
                throw new ArgumentNullException(nameof(orderProductItems));
            }

            if (orderCombo == null)
            {
                throw new ArgumentNullException(nameof(orderCombo));
            }

            if (requestProductItems == null)
            {
                throw new ArgumentNullException(nameof(requestProductItems));
            }

            if (orderCompoundItems == null)
            {
                throw new ArgumentNullException(nameof(orderCompoundItems));
            }

            if (requestCompoundItems == null)
            {
                throw new ArgumentNullException(nameof(requestCompoundItems));
            }

            if (comboWithNewAmount == null)
            {
                throw new ArgumentNullException(nameof(comboWithNewAmount));
            }

            // Product items that the request order no longer carries make the helper return null,
            // and the second Where filters those out.
            var productsToChangeAmount = orderProductItems
                .Where(orderProductItem => orderCombo.OrderRootItemsByGroups.ContainsValue(orderProductItem.Id))
                .Select(orderProductItem => MakeProductItemToChangeAmount(requestProductItems, orderProductItem))
                .Where(itemToChange => itemToChange != null)
                .ToArray();

            var compoundItems = orderCompoundItems
                .Where(orderCompoundItem => orderCombo.OrderRootItemsByGroups.ContainsValue(orderCompoundItem.Id));

            var compoundsToChangeAmount = new List<OrderItemToChangeAmount<IOrderCompoundItem>>();
            var compoundsComponentsToChangeAmount = new List<OrderItemToChangeAmount<IOrderCompoundItemComponent>>();
            // Compound items missing from the request order are skipped whole, so neither they nor
            // their components are reported.
            foreach (var compoundItem in compoundItems)
            {
                var itemToChange = MakeCompoundItemToChangeAmount(requestCompoundItems, compoundItem);
                if (itemToChange == null)
                {
                    continue;
                }

                // This helper repeats the lookup that just succeeded, over the same arrays with
                // the same predicate, so it does not return null here. AddRange therefore gets an
                // array.
                var componentsToChangeAmount = MakeCompoundItemsComponentsToChangeAmount(requestCompoundItems, compoundItem);
                compoundsToChangeAmount.Add(itemToChange);
                compoundsComponentsToChangeAmount.AddRange(componentsToChangeAmount);
            }

            PluginContext.Log.Info($"Created ComboToChangeAmount: {comboWithNewAmount.Id}, new amount {comboWithNewAmount.Amount}");
            // The new amount comes from the request's combo. The front combo is kept so the caller
            // can find what to change.
            return
                new ComboToChangeAmount(orderCombo, comboWithNewAmount.Amount, productsToChangeAmount, compoundsToChangeAmount.ToArray(),
                    compoundsComponentsToChangeAmount.ToArray());
        }

        /// <summary>
        /// Returns null when the request order has no product with this front item's id. The only
        /// caller filters these nulls out.
        /// </summary>
        static OrderItemToChangeAmount<IOrderProductItem> MakeProductItemToChangeAmount(ProductOrderItem[] requestProductItems,
            IOrderProductItem orderProductItem)
        {
            if (requestProductItems == null)
            {
                throw new ArgumentNullException(nameof(requestProductItems));
            }

            if (orderProductItem == null)
            {
                throw new ArgumentNullException(nameof(orderProductItem));
            }

            var requestItem = requestProductItems.FirstOrDefault(i => i.PositionId == orderProductItem.Id);
            if (requestItem == null)
            {
                return null;
            }

            // Only front modifiers that the request still lists are reported, each with the
            // request's amount.
            var modifiersToChangeAmount = MakeModifierToChangeAmount(orderProductItem.AssignedModifiers, requestItem.Modifiers);
            return new OrderItemToChangeAmount<IOrderProductItem>(orderProductItem, modifiersToChangeAmount.ToArray());
        }

        /// <summary>
        /// Matches on the primary component and covers only the compound's common modifiers.
        /// Component-level modifiers are handled by MakeCompoundItemsComponentsToChangeAmount.
        /// </summary>
        static OrderItemToChangeAmount<IOrderCompoundItem> MakeCompoundItemToChangeAmount(CompoundOrderItem[] requestCompoundItems,
            IOrderCompoundItem orderCompoundItem)
        {
            if (requestCompoundItems == null)
            {
                throw new ArgumentNullException(nameof(requestCompoundItems));
            }

            if (orderCompoundItem == null)
            {
                throw new ArgumentNullException(nameof(orderCompoundItem));
            }

            var requestItem = requestCompoundItems.FirstOrDefault(requestItem =>
                requestItem.PrimaryComponent.PositionId == orderCompoundItem.PrimaryComponent.Id);
            if (requestItem == null)
            {
                return null;
            }

            var modifiersToChangeAmount = MakeModifierToChangeAmount(orderCompoundItem.CommonModifiers, requestItem.CommonModifiers);
            return new OrderItemToChangeAmount<IOrderCompoundItem>(orderCompoundItem, modifiersToChangeAmount.ToArray());
        }

        /// <summary>
        /// Returns one entry for the primary component and, when present, one for the secondary. It
        /// returns null when the request has no matching compound.
        /// </summary>
        static OrderItemToChangeAmount<IOrderCompoundItemComponent>[] MakeCompoundItemsComponentsToChangeAmount(
            CompoundOrderItem[] requestCompoundItems, IOrderCompoundItem orderCompoundItem)
        {
            if (requestCompoundItems == null)
            {
                throw new ArgumentNullException(nameof(requestCompoundItems));
            }

            if (orderCompoundItem == null)
            {
                throw new ArgumentNullException(nameof(orderCompoundItem));
            }

            var requestItem = requestCompoundItems.FirstOrDefault(requestItem =>
                requestItem.PrimaryComponent.PositionId == orderCompoundItem.PrimaryComponent.Id);
            if (requestItem == null)
            {
                return null;
            }

            var componentsToChangeAmount = new List<OrderItemToChangeAmount<IOrderCompoundItemComponent>>();
            // The primary component is always added once the compound is matched, even when none
            // of its modifiers match. In that case its modifier array is empty.
            var primaryComponentModifiers = MakeModifierToChangeAmount(orderCompoundItem.PrimaryComponent.Modifiers, requestItem.PrimaryComponent.Modifiers);
            componentsToChangeAmount.Add(new OrderItemToChangeAmount<IOrderCompoundItemComponent>(orderCompoundItem.PrimaryComponent, primaryComponentModifiers));
            // The secondary component is added only when both the front compound and the request
            // compound have one. A secondary component on only one side is ignored.
            if (orderCompoundItem.SecondaryComponent != null && requestItem.SecondaryComponent != null)
            {
                var secondaryComponentModifiers = MakeModifierToChangeAmount(orderCompoundItem.SecondaryComponent.Modifiers, requestItem.SecondaryComponent.Modifiers);
                componentsToChangeAmount.Add(new OrderItemToChangeAmount<IOrderCompoundItemComponent>(orderCompoundItem.SecondaryComponent, secondaryComponentModifiers));
            }

            return componentsToChangeAmount.ToArray();
        }

        /// <summary>
        /// Walks the front modifiers and keeps those whose Id equals a request modifier's
        /// PositionId. For example, front modifiers A and B with only B in the request give one
        /// entry for B carrying the request amount.
        /// </summary>
        static ModifierToChangeAmount[] MakeModifierToChangeAmount(IReadOnlyList<IOrderModifierItem> orderModifiers,
            Modifier[] requestModifiers)
        {
            // Only the front side must be non-null; a null request list is allowed and gives an
            // empty result.
            if (orderModifiers == null)
            {
                throw new ArgumentNullException(nameof(orderModifiers));
            }

            var modifiersToChangeAmount = new List<ModifierToChangeAmount>();
            foreach (var orderModifier in orderModifiers)
            {
                // Can be compounds and primary and secondary componenets without modifiers
                var requestModifier = requestModifiers?.FirstOrDefault(m => m.PositionId == orderModifier.Id);
                if (requestModifier != null)
                {
                    // Amount is cast explicitly to int before being stored, and the first request
                    // modifier with the matching position id supplies it.
                    modifiersToChangeAmount.Add(new ModifierToChangeAmount(orderModifier, (int)requestModifier.Amount));
                }
            }

            // Order follows the front modifier list, and front modifiers with no request match are
            // left out.
            return modifiersToChangeAmount.ToArray();
        }

        #endregion
    }
}
