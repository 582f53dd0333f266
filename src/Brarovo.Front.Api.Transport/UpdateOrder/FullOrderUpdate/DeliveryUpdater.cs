/*
 * Applies a full update request to an existing delivery order through a fixed sequence of
 * edit-session steps. ApplyChanges first clears discounts, refreshes card info and deletes or
 * resizes combos. It then deletes items, keeping printed ones aside to be written off, and handles
 * partial reductions by splitting an item and deleting the split-off part. Next it adds new items,
 * combos, discounts, the comment and the guest count, and finally changes payments and processes
 * prepayments in a separate session. Each submit is followed by reloading the order, and the order
 * and ConvertContext variables are reassigned from step to step, so each later step works on the
 * current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Brarovo.Framework.Common;

using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Extensions;

using iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder;

namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate
{
    /// <summary>
    /// Обновлятор доставок при полнм обновлении заказа доставки. 
    /// </summary>
    public sealed class DeliveryUpdater
    {
        /// <summary>
        /// One converter instance serves every step that builds entities from request data: items,
        /// combos, discounts, card info, payments and prepayments.
        /// </summary>
        private readonly OrderConverter orderConverter = new OrderConverter();

        /// <summary>
        /// The logger is read from PluginContext once, when the updater is constructed.
        /// </summary>
        private readonly ILog log = PluginContext.Log;

        /// <summary>
        /// Default write-off comment for printed items, used when the request carries no non-blank
        /// RemovalComment.
        /// </summary>
        private const string Comment = "Delivery updated from CloudCC";

        /// <summary>
        /// Returns the final reloaded order plus a flag that is true only when prepayment
        /// processing threw. The call order matters. Discount, combo and item-deletion edits all
        /// accumulate in context.EditSession. They are submitted by SplitExistingItems if anything
        /// is split, otherwise by AddDiscountsAndItemsAndCombosAndOther. An exception from any step
        /// propagates, and edits not yet submitted are not applied.
        /// </summary>
        public ApplyChangesResult ApplyChanges(IOperationService operationService, FullOrderUpdateRequest request, IDeliveryOrder order)
        {
            if (operationService == null)
                throw new ArgumentNullException(nameof(operationService));
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // The context is bound to the order id from the request, not order.Id; both are
            // expected to identify the same order.
            var context = new ConvertContext(operationService, request.Order.Id);
            var credentials = operationService.GetCredentials();

            // Combos are handled before items because resizing a combo already sets the amounts of
            // its member items. Their ids are handed to the item step so the item selection can
            // account for them.
            DeleteOrUpdateDiscounts(request, order, context.EditSession);
            // The returned set holds order item ids touched by combo resizing. It is passed on as
            // itemsIdsToChangeAmount.
            var itemsIdsToChangeAmount = DeleteOrUpdateCombos(request, order, context.EditSession);

            (order, context) = DeleteOrSplitItems(request, order, context, credentials, operationService,
                itemsIdsToChangeAmount);

            // The order is replaced by the reloaded one whenever this step submits. The returned
            // order therefore reflects all edits made so far.
            order = AddDiscountsAndItemsAndCombosAndOther(request, order, operationService, context, credentials);

            // Payments run last, in a new edit session created inside ChangePayments. Earlier item
            // and discount edits are either already submitted or still pending only in
            // context.EditSession.
            return ChangePayments(operationService, request, order, credentials);
        }

        /// <summary>
        /// Discounts are handled all-or-nothing. If the request adds or deletes any discount, every
        /// discount now on the order is removed. The full set from request.Order.DiscountsInfo is
        /// re-added later by AddDiscountsAndItemsAndCombosAndOther.
        /// </summary>
        private void DeleteOrUpdateDiscounts(
            FullOrderUpdateRequest request,
            IDeliveryOrder order,
            IEditSession editSession)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (editSession == null)
                throw new ArgumentNullException(nameof(editSession));


            // If the request touches no discounts, the existing discounts are left as they are.
            if (request.Delete.HasDiscounts() || request.Add.HasDiscounts())
            {
                foreach (var discount in order.Discounts)
                {
                    log.Info($"Delete discount: {discount.DiscountType.Id} {discount.DiscountType.Name}");
                    editSession.DeleteDiscount(discount, order);
                }

                log.Info("Completed deleted discounts");
            }

            // Card info is updated on every call, even when no discount changed.
            UpdateIikoCard5Info(request, order, editSession);
        }

        /// <summary>
        /// Удаляет комбо из удаления и изменения, возвращает ID позиций для последующего изменения количества.
        /// </summary>
        private HashSet<Guid> DeleteOrUpdateCombos(FullOrderUpdateRequest request, IDeliveryOrder order,
            IEditSession editSession)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (editSession == null)
                throw new ArgumentNullException(nameof(editSession));

            // The helper compares the request with the order and returns two groups: combos to
            // remove entirely and combos whose amount changes. Either group may be null, which is
            // why both are checked below.
            var (combosToDelete, combosToChangeAmount) =
                DeliveryUpdateHelper.SplitCombosToDeleteAndToChangeAmount(request, order);

            if (combosToDelete != null && combosToDelete.Any())
            {
                foreach (var combo in combosToDelete)
                {
                    log.Info($"Delete combo: {combo.Id} {combo.Name}");
                    editSession.DeleteOrderCombo(combo, order);
                }

                log.Info("Completed deleted combos");
            }

            if (combosToChangeAmount != null && combosToChangeAmount.Any())
            {
                foreach (var comboToChange in combosToChangeAmount)
                {
                    // Each resized combo also rewrites the amounts of its product and compound
                    // items and their modifiers in the same session.
                    ChangeComboAmount(order, editSession, comboToChange);
                }
            }

            // Ids of order items that already got new amounts through combo resizing. They are
            // returned so the item split/delete selection does not act on them again.
            var orderItemsIdsToChangeAmount = combosToChangeAmount.GetOrderItemsIds();
            return orderItemsIdsToChangeAmount;
        }

        /// <summary>
        /// Returns the order and context to use from here on. They are new objects only if items
        /// were split, because splitting forces a submit and a reload.
        /// </summary>
        private (
                IDeliveryOrder order,
                ConvertContext context)
            DeleteOrSplitItems(
                FullOrderUpdateRequest request,
                IDeliveryOrder order,
                ConvertContext context,
                ICredentials credentials,
                IOperationService operationService,
                HashSet<Guid> itemsIdsToChangeAmount)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (credentials == null)
                throw new ArgumentNullException(nameof(credentials));
            if (operationService == null)
                throw new ArgumentNullException(nameof(operationService));
            if (itemsIdsToChangeAmount == null)
                throw new ArgumentNullException(nameof(itemsIdsToChangeAmount));

            // The helper receives the combo item ids from the previous step along with the request
            // and the order.
            var (itemsToDelete, itemsToSplit) =
                DeliveryUpdateHelper.SplitItemsToDeleteAndToSplit(request, order, itemsIdsToChangeAmount);

            if (itemsToDelete.NotNullAndAny())
            {
                // Unprinted items are deleted right away in the session. Printed ones are only
                // collected here, because they need a write-off rather than a plain delete.
                var deletedCompoundItems = DeleteCompoundItems(order, itemsToDelete, context.EditSession);
                var deletedProductItems = DeleteProductItems(order, itemsToDelete, context.EditSession);
                // Union drops repeated entries, so the same printed root item is not written off
                // twice.
                var deletedPrintedItems = deletedCompoundItems.Union(deletedProductItems).ToArray();
                // All printed items from both deletion passes are written off in one call, using
                // the request's removal type and comment.
                DeletePrintedItemsIfNeed(order, context.EditSession, deletedPrintedItems, request.RemovalTypeId, request.RemovalComment);
                log.Info("Completed deleted items");
            }

            // This runs whether or not anything was deleted. With nothing to split, it returns the
            // incoming order and context unchanged.
            return SplitExistingItems(operationService, itemsToSplit, request.RemovalTypeId, request.RemovalComment, order, context, credentials);
        }


        /// <summary>
        /// Adds new content and changes order-level fields in the current session. It submits only
        /// if the session holds changes, so pending deletions from earlier steps are submitted here
        /// as well.
        /// </summary>
        private IDeliveryOrder AddDiscountsAndItemsAndCombosAndOther(
            FullOrderUpdateRequest request,
            IDeliveryOrder order,
            IOperationService operationService,
            ConvertContext context,
            ICredentials credentials)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (operationService == null)
                throw new ArgumentNullException(nameof(operationService));
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (credentials == null)
                throw new ArgumentNullException(nameof(credentials));

            if (request.Add.HasItems())
            {
                // New items always go to the first guest. First() throws if the order has no
                // guests.
                var firstGuest = order.Guests.First();

                log.Info($"Add order items and combos, count: {request.Add.Items.Length}");
                // A null combos array is passed as empty, so items can be added without combos.
                orderConverter.AddOrderItemsAndCombos(request.Add.Items, request.Add.Combos.EmptyIfNull(),
                    order, firstGuest, context);
            }

            if (request.Order.DiscountsInfo != null)
            {
                // Discounts are re-added only when the request touched discounts. This matches the
                // blanket delete in DeleteOrUpdateDiscounts, so untouched discounts are not
                // duplicated.
                if (request.Delete.HasDiscounts() || request.Add.HasDiscounts())
                {
                    log.Info("Add order discounts after all discounts has been deleted");
                    orderConverter.AddOrderDiscounts(context, request.Order.DiscountsInfo, order);
                }
            }

            if (request.Add?.Comment != null)
            {
                log.Info("Change delivery comment");
                context.EditSession.ChangeDeliveryComment(request.Add?.Comment, order);
            }

            // This runs after the comment change above. If a request sets both a comment and
            // SetCommentToNull, the comment ends up null.
            if (request.SetCommentToNull)
            {
                log.Info("Set delivery comment to null");
                context.EditSession.ChangeDeliveryComment(null, order);
            }

            if (request.GuestsCount != null)
            {
                var guestCount = request.GuestsCount.Value;
                log.Info($"ChangeEstimatedOrderGuestsCount to: {guestCount}");
                context.EditSession.ChangeEstimatedOrderGuestsCount(guestCount, order);
            }

            // The check skips an empty submit and reload when nothing was queued by any step.
            if (context.EditSession.HasChanges)
            {
                log.Info("Sumbit changes after AddDiscountsAndItemsAndCombosAndOther");
                operationService.SubmitChanges(context.EditSession, credentials);
                // The order is reloaded by id so later steps and the result see the submitted
                // state.
                order = operationService.GetRequiredDeliveryOrder(order.Id);
            }

            return order;
        }

        /// <summary>
        /// Applies one combo resize. The combo, each of its product items and each of its compound
        /// items all get the combo's NewAmount. Every modifier gets its own NewAmount from the
        /// helper. For CompoundItemsComponents only the modifiers are changed; the component's own
        /// amount is not touched here.
        /// </summary>
        private void ChangeComboAmount(
            IDeliveryOrder order,
            IEditSession editSession,
            ComboToChangeAmount comboToChange)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (editSession == null)
                throw new ArgumentNullException(nameof(editSession));
            if (comboToChange == null)
                throw new ArgumentNullException(nameof(comboToChange));

            log.Info($"ChangeComboAmount: {comboToChange.FrontCombo.Id} set {comboToChange.NewAmount}");
            editSession.ChangeComboAmount(comboToChange.NewAmount, comboToChange.FrontCombo, order);

            foreach (var productItemToChangeAmount in comboToChange.ProductItems)
            {
                log.Info(
                    $"ChangeOrderCookingItemAmount (Product): {productItemToChangeAmount.OrderItem.Id} set {comboToChange.NewAmount}");
                editSession.ChangeOrderCookingItemAmount(comboToChange.NewAmount,
                    productItemToChangeAmount.OrderItem, order);
                foreach (var modifierToChange in productItemToChangeAmount.Modifiers)
                {
                    log.Info(
                        $"ChangeOrderModifierItemAmount (Product): {modifierToChange.Modifier.Id} set {modifierToChange.NewAmount}");
                    editSession.ChangeOrderModifierItemAmount(modifierToChange.NewAmount,
                        order, productItemToChangeAmount.OrderItem, modifierToChange.Modifier);
                }
            }

            foreach (var compoundItemToChangeAmount in comboToChange.CompoundItems)
            {
                log.Info(
                    $"ChangeOrderCookingItemAmount (Compound): {compoundItemToChangeAmount.OrderItem.Id} set {comboToChange.NewAmount}");
                editSession.ChangeOrderCookingItemAmount(comboToChange.NewAmount,
                    compoundItemToChangeAmount.OrderItem, order);
                foreach (var modifierToChange in compoundItemToChangeAmount.Modifiers)
                {
                    log.Info(
                        $"ChangeOrderModifierItemAmount (Common): {modifierToChange.Modifier.Id} set {modifierToChange.NewAmount}");
                    editSession.ChangeOrderModifierItemAmount(modifierToChange.NewAmount,
                        order, compoundItemToChangeAmount.OrderItem, modifierToChange.Modifier);
                }
            }

            // Components are not given the combo amount directly; only their modifiers are
            // adjusted, against the component's own order item.
            foreach (var compoundItemContainerToChangeAmount in comboToChange.CompoundItemsComponents)
            {
                foreach (var modifierToChange in compoundItemContainerToChangeAmount.Modifiers)
                {
                    log.Info(
                        $"ChangeOrderModifierItemAmount (Common): {modifierToChange.Modifier.Id} set {modifierToChange.NewAmount}");
                    editSession.ChangeOrderModifierItemAmount(modifierToChange.NewAmount,
                        order, compoundItemContainerToChangeAmount.OrderItem, modifierToChange.Modifier);
                }
            }
        }

        /// <summary>
        /// Matches request product items to order product items by PositionId == order item Id.
        /// Unprinted matches are deleted in the session. Printed matches are returned for
        /// write-off. Request items with no match are logged and skipped without error.
        /// </summary>
        private IOrderRootItem[] DeleteProductItems(IDeliveryOrder order, OrderItem[] itemsToDelete,
            IEditSession editSession)
        {
            if (itemsToDelete == null)
                throw new ArgumentNullException(nameof(itemsToDelete));
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (editSession == null)
                throw new ArgumentNullException(nameof(editSession));

            // The order items are copied to an array once, so the search inside the loop does not
            // re-run the OfType filter each time.
            var orderProductItems = order.Items.OfType<IOrderProductItem>().ToArray();
            var mappedProductItems = itemsToDelete.OfType<ProductOrderItem>();
            var deletedPrintedOrderItems = new List<IOrderRootItem>();

            foreach (var productItem in mappedProductItems)
            {
                var foundItem = orderProductItems.FirstOrDefault(orderItem =>
                    productItem.PositionId == orderItem.Id);

                if (foundItem != null)
                {
                    if (foundItem.PrintTime != null)
                    {
                        log.Info($"Delete printed product order item: {foundItem.Id}");
                        deletedPrintedOrderItems.Add(foundItem);
                    }
                    else
                    {
                        log.Info($"Delete not printed product order item: {foundItem.Id}");
                        editSession.DeleteOrderItem(order, foundItem);
                    }
                }
                else
                {
                    log.Info($"Product item {productItem.PositionId} not found");
                }
            }

            return deletedPrintedOrderItems.ToArray();
        }

        /// <summary>
        /// Compound items are matched through their primary component: the request's
        /// PrimaryComponent.PositionId against the order item's PrimaryComponent.Id. The whole
        /// compound root item is then deleted or returned for write-off, with the same
        /// printed/unprinted rule as product items.
        /// </summary>
        private IOrderRootItem[] DeleteCompoundItems(IDeliveryOrder order, OrderItem[] itemsToDelete,
            IEditSession editSession)
        {
            if (itemsToDelete == null)
                throw new ArgumentNullException(nameof(itemsToDelete));
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (editSession == null)
                throw new ArgumentNullException(nameof(editSession));

            var orderItems = order.Items.OfType<IOrderCompoundItem>().ToArray();
            var mappedItemsToRemove = itemsToDelete.OfType<CompoundOrderItem>();
            var deletedPrintedOrderItems = new List<IOrderRootItem>();

            foreach (var compoundItem in mappedItemsToRemove)
            {
                var foundPrimaryComponent = orderItems.FirstOrDefault(orderItem => compoundItem.PrimaryComponent.PositionId ==
                        orderItem.PrimaryComponent.Id);
                if (foundPrimaryComponent != null)
                {
                    if (foundPrimaryComponent.PrintTime != null)
                    {
                        log.Info($"Delete printed compound order item: {foundPrimaryComponent.Id}");
                        deletedPrintedOrderItems.Add(foundPrimaryComponent);
                    }
                    else
                    {
                        log.Info(
                            $"Delete not printed primary compound order item: {foundPrimaryComponent.Id}");
                        editSession.DeleteOrderItem(order, foundPrimaryComponent);
                    }
                }
                else
                {
                    log.Info(
                        $"Compound primary item {compoundItem.PrimaryComponent.PositionId} not found");
                }

                log.Info("Success deleted compound items");
            }

            return deletedPrintedOrderItems.ToArray();
        }

        /// <summary>
        /// Each requested item is split, and the split-off part is then removed. This needs two
        /// sessions. The split stubs only become real order items after a submit, which is required
        /// before they can be deleted. The returned context holds a fresh session with the
        /// deletions still pending.
        /// </summary>
        private (
                IDeliveryOrder order,
                ConvertContext context)
            SplitExistingItems(
                IOperationService operationService,
                ItemToSplit[] itemsToSplit,
                Guid? removalTypeId,
                string removalComment,
                IDeliveryOrder order,
                ConvertContext context,
                ICredentials credentials)
        {
            if (operationService == null)
                throw new ArgumentNullException(nameof(operationService));
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (credentials == null)
                throw new ArgumentNullException(nameof(credentials));

            // A null or empty list means no submit and no new context. The caller keeps using the
            // original session.
            if (itemsToSplit.NullOrEmpty())
            {
                return (order, context);
            }

            log.Info($"Start split existing items, count: {itemsToSplit.Length}");

            // Stubs are collected so the created items can be looked up after the submit.
            var createdStubs = new List<INewOrderCookingItemStub>();

            foreach (var itemToSplit in itemsToSplit)
            {
                log.Info($"Split item positionId: {itemToSplit.PositionId}, amount: {itemToSplit.Amount}");
                var stub = context.EditSession.SplitOrderCookingItem(itemToSplit.Amount, order, itemToSplit.FrontOrderItem);
                createdStubs.Add(stub);
            }
            
            // This submit also carries every discount, combo and item-deletion edit queued earlier
            // in the same session.
            var submittedEntities = operationService.SubmitChanges(context.EditSession, credentials);
            log.Info("Success submitted after items updates, start delete splited items");

            // The order and context are both replaced. The old session has been submitted, and
            // later edits must target the reloaded order.
            order = operationService.GetRequiredDeliveryOrder(order.Id);
            context = new ConvertContext(operationService, order.Id);

            var deletedPrintedOrderItems = new List<IOrderRootItem>();
            foreach (var stub in createdStubs)
            {
                // Each stub is resolved through the submitted entities to the order item the split
                // actually created.
                var orderItem = submittedEntities.Get(stub);
                if (orderItem.PrintTime != null)
                {
                    log.Info($"Delete printed splited item, positionId: {orderItem.Id}, amount: {orderItem.Amount}");
                    deletedPrintedOrderItems.Add(orderItem);
                }
                else
                {
                    log.Info($"Delete not printed splited item, positionId: {orderItem.Id}, amount: {orderItem.Amount}");
                    context.EditSession.DeleteOrderItem(order, orderItem);
                }
            }

            // These write-offs and deletions are queued in the new session. They are submitted
            // later by AddDiscountsAndItemsAndCombosAndOther.
            DeletePrintedItemsIfNeed(order, context.EditSession, deletedPrintedOrderItems.ToArray(), removalTypeId, removalComment);
            log.Info("Completed split existing items");
            return (order, context);
        }
        
        /// <summary>
        /// Writes off printed items in one call, or does nothing when the array is empty. The
        /// removal type id is turned into write-off options. The comment is the request's removal
        /// comment if it contains non-whitespace text, otherwise the default. For example, a
        /// removal comment of " " falls back to Comment.
        /// </summary>
        private void DeletePrintedItemsIfNeed(IDeliveryOrder order, IEditSession editSession,
            IOrderRootItem[] printedItems, Guid? removalTypeId, string removalComment)
        {
            if (editSession == null)
                throw new ArgumentNullException(nameof(editSession));
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (printedItems == null)
                throw new ArgumentNullException(nameof(printedItems));

            if (printedItems.Any())
            {
                var writeoffOptions = CashServerEntityHelper.GetWriteoffOptions(CashServerEntityHelper.GetRemovalType(removalTypeId), null);
                var comment = Comment;
                if (!string.IsNullOrWhiteSpace(removalComment))
                {
                    comment = removalComment;
                    log.Info($"RemovalComment: {comment}");
                }
                editSession.DeletePrintedOrderItems(comment, writeoffOptions, order, printedItems);
            }
        }

        /// <summary>
        /// Uses its own new edit session. Payments are changed only when the request adds or
        /// deletes a payment, and then the complete request.Order.Payments list is handed to the
        /// converter. The converter returns stubs for prepay payments, which need processing after
        /// the submit.
        /// </summary>
        private ApplyChangesResult ChangePayments(
            IOperationService operationService,
            FullOrderUpdateRequest request,
            IDeliveryOrder order,
            ICredentials credentials)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (operationService == null)
                throw new ArgumentNullException(nameof(operationService));
            if (credentials == null)
                throw new ArgumentNullException(nameof(credentials));

            var editSession = operationService.CreateEditSession();

            // An empty list rather than null, so ProcessPrepayments' null check passes when
            // payments are untouched.
            IList<INewPaymentItemStub> prepayPayments = new List<INewPaymentItemStub>();
            if (request.Delete.HasPayments() || request.Add.HasPayments())
            {
                log.Info($"Change payments, count: {request.Order.Payments.Length}");
                prepayPayments = orderConverter.ChangePayments(operationService, editSession,
                    order, request.Order.Payments, credentials);
            }

            log.Info("Success changed payments");

            // Submitting and prepayment handling happen there, even if no payment changed, as long
            // as the session has changes.
            return ProcessPrepayments(operationService, order, credentials, editSession, prepayPayments);
        }


        /// <summary>
        /// Adds card info when the request supplies it. Applied manual conditions are cleared when
        /// the request deletes some and the new card info has none. The fixed-card-discounts flag
        /// is set from the request on every call.
        /// </summary>
        private void UpdateIikoCard5Info(
            FullOrderUpdateRequest request,
            IDeliveryOrder order,
            IEditSession editSession)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (editSession == null)
                throw new ArgumentNullException(nameof(editSession));

            if (request.Order.IikoCard5Info != null)
            {
                log.Info($"orderConverter.AddIikoCard5Info");
                orderConverter.AddIikoCard5Info(editSession, request.Order.IikoCard5Info, order);
                log.Info("Success orderConverter.AddIikoCard5Info");
            }

            // Clearing is skipped when the new card info still carries manual conditions; those
            // were set through AddIikoCard5Info above.
            if (request.Delete.HasApplicableManualConditions() &&
                !request.Order.IikoCard5Info.HasApplicableManualConditions())
            {
                log.Info("Clear ApplicableManualConditions");
                editSession.ChangeOrderAppliedIikoCard5ManualConditions(new List<Guid>(), order);
            }

            log.Info($"SetOrderHasFixedIikoCardDiscounts to request.Order.HasIikoCardDiscounts: {request.Order.HasIikoCardDiscounts}");
            // The flag is written even when it already has this value.
            editSession.SetOrderHasFixedIikoCardDiscounts(request.Order.HasIikoCardDiscounts, order);
            log.Info("Success SetOrderHasFixedIikoCardDiscounts");

            log.Info("Completed ApplyIikoCard5Changes");
        }

        /// <summary>
        /// Returns the order unchanged with a false flag when the session is empty. Otherwise it
        /// submits, reloads, and processes the prepay stubs, resolving them through the submitted
        /// entities. A prepayment exception is caught and logged. The flag is then set and the
        /// result still carries the reloaded order, so payment edits stay submitted even when
        /// prepayment fails.
        /// </summary>
        private ApplyChangesResult ProcessPrepayments(
            IOperationService operationService,
            IDeliveryOrder order,
            ICredentials credentials,
            IEditSession editSession,
            IList<INewPaymentItemStub> prepayPayments)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (operationService == null)
                throw new ArgumentNullException(nameof(operationService));
            if (credentials == null)
                throw new ArgumentNullException(nameof(credentials));
            if (editSession == null)
                throw new ArgumentNullException(nameof(editSession));
            if (prepayPayments == null)
                throw new ArgumentNullException(nameof(prepayPayments));

            if (!editSession.HasChanges)
            {
                log.Info("Edit session has no changes, skip process prepayments");
                return new ApplyChangesResult(order, false);
            }

            // The prepay stubs exist only as session entries until this submit. submittedEntities
            // maps them to the created payment items.
            var submittedEntities = operationService.SubmitChanges(editSession, credentials);
            order = operationService.GetRequiredDeliveryOrder(order.Id);

            bool isErrorPrepayed = false;
            if (prepayPayments.Any())
            {
                log.Info("Start process prepayments");
                try
                {
                    // The converter may return a different order instance, which replaces the
                    // reloaded one.
                    order = orderConverter.ProcessPrepayments(operationService, prepayPayments, order, credentials,
                        submittedEntities);
                }
                catch (Exception e)
                {
                    log.Error("Process prepayments failed", e);
                    isErrorPrepayed = true;
                }

                log.Info("Success process prepayments");
            }

            return new ApplyChangesResult(order, isErrorPrepayed);
        }
    }
}
