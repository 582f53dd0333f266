/*
 * Validates incoming front order requests (delivery, reserve and table orders) and stops at the
 * first broken rule by throwing, mostly an OrderValidationException carrying the request id, an
 * ErrorCode, a log message and a localized text. Each public Validate overload runs the same chain
 * over the order body: payments, items with their modifiers, combos, item position ids, then
 * discounts. The delivery overload also resolves the order type, optionally checks the deadline
 * and checks the delivery point. Position ids gathered by CheckPositions are handed to
 * CheckDiscounts, so that order of calls is required.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;

using Brarovo.Framework.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.TranportConverters;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder.Validation
{
    public static class OrderRequestValidator
    {
        /// <summary>
        /// Returns the order type resolved from the request; logAction is called only after every
        /// check passes and must be non-null.
        /// </summary>
        public static IOrderType Validate(CreateOrderRequest request, bool checkDeliveryDate, Action<string> logAction)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // Exactly one of OrderTypeId and OrderServiceType must be set: both set (true == true)
            // or both missing (false == false) are rejected.
            if (request.OrderTypeId.HasValue == request.OrderServiceType.HasValue)
                throw new ArgumentException("Only one of this parameters required: OrderTypeId or OrderServiceType.");

            // Because only one input is set, this picks the matching lookup; a service type is
            // first converted to its front contract value.
            var orderType = (request.OrderTypeId.HasValue
                ? CashServerEntityHelper.GetOrderType(request.OrderTypeId.Value)
                : CashServerEntityHelper.GetOrderType(request.OrderServiceType.Value.ConvertToFrontContract()));

            // The error names whichever input was supplied, so a failed id lookup and a failed
            // service-type lookup report differently.
            if (orderType == null)
            {
                if (request.OrderTypeId.HasValue)
                    throw new Exception($"Unable to find orderType by id {request.OrderTypeId.Value}.");
            }

            if (orderType == null)
            {
                if (request.OrderServiceType.HasValue)
                    throw new Exception($"Unable to find orderType by orderServiceType {request.OrderServiceType.Value}.");
            }

            // A final guard so orderType is known to be non-null for the checks below.
            if (orderType == null)
                throw new ArgumentNullException(nameof(orderType));

            // The deadline is checked only when the caller asks for it.
            if (checkDeliveryDate)
                CheckDeliveryDate(request.Id, request.CompleteBefore);

            // CheckOrderItems must run before CheckCombos and CheckPositions, which read
            // request.Items without a null check and rely on it rejecting null or empty items;
            // CheckPositions must precede CheckDiscounts, which needs its result.
            CheckAddress(request, orderType);
            CheckPaymentItems(request.Id, request);
            CheckOrderItems(request.Id, request);
            CheckCombos(request.Id, request);
            var itemPositions = CheckPositions(request.Id, request);
            CheckDiscounts(request.Id, request, itemPositions);

            logAction($"Delivery order request {request.Id} / {request.DeliveryId} validated.");
            return orderType;
        }

        /// <summary>
        /// A reserve request without an order passes with no further checks.
        /// </summary>
        public static void Validate(CreateReserveRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            if (request.Order == null)
                return;
            
            CheckPaymentItems(request.Id, request.Order);
            CheckOrderItems(request.Id, request.Order);
            CheckCombos(request.Id, request.Order);
            var itemPositions = CheckPositions(request.Id, request.Order);
            CheckDiscounts(request.Id, request.Order, itemPositions);
        }

        /// <summary>
        /// Table orders report errors under ExternalId rather than a request Id.
        /// </summary>
        public static void Validate(CreateTableOrderRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            
            CheckPaymentItems(request.ExternalId, request);
            CheckOrderItems(request.ExternalId, request);
            CheckCombos(request.ExternalId, request);
            var itemPositions = CheckPositions(request.ExternalId, request);
            CheckDiscounts(request.ExternalId, request, itemPositions);
        }

        /// <summary>
        /// Collects the position ids of every product item and its modifiers, and of each compound
        /// item's common modifiers, primary component, optional secondary component and their
        /// modifiers, and rejects duplicates and empty ids.
        /// </summary>
        private static Guid[] CheckPositions(Guid requestId, OrderBase request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var productItems = request.Items.OfType<ProductOrderItem>().ToList();
            var compoundItems = request.Items.OfType<CompoundOrderItem>().ToList();

            // PrimaryComponent is read without a null check while SecondaryComponent is optional;
            // OfType<Guid>() drops any null entries, so absent position ids are neither checked
            // nor returned.
            var itemPositions = productItems.Select(p => p.PositionId)
                .Concat(productItems.Where(p => p.Modifiers != null).SelectMany(p => p.Modifiers.Select(mi => mi.PositionId)))
                .Concat(compoundItems.Where(p => p.CommonModifiers != null).SelectMany(p => p.CommonModifiers.Select(mi => mi.PositionId)))
                .Concat(compoundItems.Select(p => p.PrimaryComponent).Select(p => p.PositionId))
                .Concat(compoundItems.Where(p => p.PrimaryComponent.Modifiers != null).Select(p => p.PrimaryComponent).SelectMany(p => p.Modifiers.Select(mi => mi.PositionId)))
                .Concat(compoundItems.Select(p => p.SecondaryComponent).Where(p => p != null).Select(p => p.PositionId))
                .Concat(compoundItems.Select(p => p.SecondaryComponent).Where(p => p != null && p.Modifiers != null).SelectMany(p => p.Modifiers.Select(mi => mi.PositionId)))
                .OfType<Guid>().ToArray();

            // For example, positions [A, B, A] give duplicatedPositions [A].
            var duplicatedPositions = itemPositions.GroupBy(id => id).Where(gr => gr.Count() > 1).Select(gr => gr.Key).ToList();
            if (duplicatedPositions.Any())
            {
                throw new OrderValidationException(requestId, ErrorCode.NonUnqiueOrderItemPosition, 
                    $"Order items position ids [{string.Join(", ", duplicatedPositions)}] not unique: {requestId}.", TransportLocalResources.NonUnqiueOrderItemPosition);
            }

            // Runs after the duplicate check, so two Guid.Empty positions are reported as a
            // duplicate, not as an empty position.
            if (itemPositions.Any(id => id == Guid.Empty))
            {
                throw new OrderValidationException(requestId, ErrorCode.EmptyOrderItemPosition, 
                    $"Order items position ids contain incorrect [{Guid.Empty}] value: {requestId}.", TransportLocalResources.EmptyOrderItemPosition);
            }

            return itemPositions;
        }

        /// <summary>
        /// Only RmsDiscount entries are checked; other discount kinds pass untouched, as do orders
        /// with no discount info.
        /// </summary>
        private static void CheckDiscounts(Guid requestId, OrderBase request, Guid[] itemPositions)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (itemPositions == null)
                throw new ArgumentNullException(nameof(itemPositions));

            if (request.DiscountsInfo == null || request.DiscountsInfo.Discounts == null)
                return;

            var orderId = requestId;
            var discounts = request.DiscountsInfo.Discounts.OfType<RmsDiscount>().ToArray();

            // Duplicates are only looked for inside one discount's SelectivePositions; the same
            // position in two different discounts is allowed.
            if (discounts.Any(d => d.SelectivePositions != null && d.SelectivePositions.Length != d.SelectivePositions.Distinct().Count()))
            {
                throw new OrderValidationException(orderId, ErrorCode.DiscountItemDuplicatePositions, $"Discounts contain duplicate position Ids: {orderId}.", 
                    TransportLocalResources.DiscountItemDuplicatePositions);
            }
            // For example, item positions [A, B] and a discount selecting [B, C] report [C].
            var notExisentItems = discounts.Where(d => d.SelectivePositions != null).SelectMany(d => d.SelectivePositions).Distinct().Except(itemPositions).ToList();
            if (notExisentItems.Any())
            {
                throw new OrderValidationException(orderId, ErrorCode.DiscountItemPositionNotFound, 
                    $"Discounts contains incorrect [{string.Join(", ", notExisentItems)}] position Ids: {orderId}.", TransportLocalResources.DiscountItemPositionNotFound);
            }
        }

        /// <summary>
        /// Only courier delivery is checked, and only when a DeliveryPoint is given with none of
        /// Address, Coordinates or ExternalCartographyId; a null DeliveryPoint passes.
        /// </summary>
        private static void CheckAddress(CreateOrderRequest order, IOrderType orderType)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (orderType == null)
                throw new ArgumentNullException(nameof(orderType));

            if (orderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier &&
                order.DeliveryPoint != null &&
                order.DeliveryPoint.Address == null && order.DeliveryPoint.Coordinates == null
                && order.DeliveryPoint.ExternalCartographyId == null)
            {
                throw new OrderValidationException(order.Id, ErrorCode.DeliveryPointNotSpecified, 
                    "DeliveryPoint fields are not specified.", TransportLocalResources.AddressNotSpecified);
            }
        }

        private static void CheckDeliveryDate(Guid requestId, DateTime? completeBefore)
        {
            // A null completeBefore makes this lifted comparison false, so no deadline always
            // passes; the comparison uses local time.
            if (completeBefore < DateTime.Now)
            {
                throw new OrderValidationException(requestId, ErrorCode.TooSmallDeliveryDate, 
                    $"The deadline to deliver the order ({completeBefore}) has already expired.", 
                    TransportLocalResources.TooSmallDeliveryDate);
            }
        }

        /// <summary>
        /// A null payment list is accepted; otherwise every payment is checked in order and the
        /// first bad one throws.
        /// </summary>
        private static void CheckPaymentItems(Guid requestId, OrderBase order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            
            if (order.Payments == null)
                return;

            foreach (var paymentItem in order.Payments)
            {
                // Zero counts as invalid, so a sum must be strictly above 0.
                if (paymentItem.Sum <= 0)
                {
                    throw new OrderValidationException(requestId, ErrorCode.PaymentSumShouldBePositive, "Payment sum should be positive.", 
                        TransportLocalResources.PaymentSumShouldBePositive);
                }

                // A Card payment type may only arrive as an IikoCardPayment item.
                var paymentType = CashServerEntityHelper.GetPaymentType(paymentItem.PaymentTypeId);
                if (paymentType.Kind == PaymentTypeKind.Card && !(paymentItem is IikoCardPayment))
                {
                    throw new OrderValidationException(requestId, ErrorCode.PaymentTypeCanNotBeUsedAsExternal, 
                        $"Payment item of specified payment type can not be created externally: {paymentType.Name} ({paymentType.Id}).",
                        string.Format(TransportLocalResources.PaymentTypeCanNotBeUsedAsExternalFormat, paymentType.Name));
                }
                // Marking an item as externally processed requires a payment type that permits it.
                if (paymentItem.IsProcessedExternally && !paymentType.CanBeExternalProcessed)
                {
                    throw new OrderValidationException(requestId, ErrorCode.PaymentItemCanNotBeExternalProcessed, 
                        $"Payment item can not be externally processed due to payment type settings: {paymentType.Name} ({paymentType.Id}).",
                        string.Format(TransportLocalResources.PaymentItemCanNotBeExternalProcessedFormat, paymentType.Name));
                }
            }
        }

        /// <summary>
        /// Requires at least one item, and each item must be a ProductOrderItem or a
        /// CompoundOrderItem; any other subtype raises InvalidOperationException instead of a
        /// validation error.
        /// </summary>
        private static void CheckOrderItems(Guid requestId, OrderBase order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));
           
            if (order.Items == null || order.Items.Length == 0)
            {
                throw new OrderValidationException(requestId, ErrorCode.OrderItemsNotExists, 
                    $"Order items are null or empty for order with id={requestId}", 
                    string.Format(TransportLocalResources.OrderItemsNotExists, requestId));
            }

            foreach (var orderItem in order.Items)
            {
                CashServerEntityHelper.GetProductSize(orderItem.ProductSizeId);

                var productOrderItem = orderItem as ProductOrderItem;
                if (productOrderItem != null)
                {
                    CheckModifiers(productOrderItem, requestId);
                    continue;
                }

                var compoundOrderItem = orderItem as CompoundOrderItem;
                if (compoundOrderItem != null)
                {
                    CheckModifiers(compoundOrderItem, requestId);
                    continue;
                }

                throw new InvalidOperationException($"Unexpected orderItem with type {orderItem.GetType()}.");
            }
        }

        /// <summary>
        /// A product item with no modifier list passes.
        /// </summary>
        private static void CheckModifiers(ProductOrderItem productOrderItem, Guid orderId)
        {
            if (productOrderItem == null)
                throw new ArgumentNullException(nameof(productOrderItem));

            if (productOrderItem.Modifiers != null)
                CheckModifiers(productOrderItem.Modifiers, orderId);
        }

        /// <summary>
        /// Common, primary and secondary modifier lists are checked separately, so the same
        /// modifier product may appear in two different lists.
        /// </summary>
        private static void CheckModifiers(CompoundOrderItem compoundOrderItem, Guid orderId)
        {
            if (compoundOrderItem == null)
                throw new ArgumentNullException(nameof(compoundOrderItem));

            if (compoundOrderItem.CommonModifiers != null)
                CheckModifiers(compoundOrderItem.CommonModifiers, orderId);

            if (compoundOrderItem.PrimaryComponent.Modifiers != null)
                CheckModifiers(compoundOrderItem.PrimaryComponent.Modifiers, orderId);

            if (compoundOrderItem.SecondaryComponent != null && compoundOrderItem.SecondaryComponent.Modifiers != null)
                CheckModifiers(compoundOrderItem.SecondaryComponent.Modifiers, orderId);
        }

        private static void CheckModifiers(IReadOnlyCollection<Modifier> modifiers, Guid orderId)
        {
            if (modifiers == null)
                throw new ArgumentNullException(nameof(modifiers));

            // Duplicates are found by the key from GetModifierHash, and only the first one found
            // is reported.
            var duplicateModifier = modifiers.FirstDuplicateOrDefault(GetModifierHash);
            if (duplicateModifier != null)
            {
                var message = $"Modifier is duplicated: {duplicateModifier.ProductId}.";
                throw new OrderValidationException(orderId, ErrorCode.ModifierDuplicated, message, 
                    TransportLocalResources.ModifierDuplicated);
            }
        }

        private static string GetModifierHash(Modifier modifier)
        {
            if (modifier == null)
                throw new ArgumentNullException(nameof(modifier));

            // The key is "_" followed by ProductId, so two modifiers with the same product id
            // count as duplicates whatever their other fields are.
            return string.Empty
                + '_' + modifier.ProductId;
        }

        /// <summary>
        /// Checks that combo references on items match declared combos, that combo ids are unique
        /// and that item amounts agree with their combo.
        /// </summary>
        private static void CheckCombos(Guid requestId, OrderBase order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            var comboOrderItems = order.Items.Where(i => i.ComboItemInformation != null).ToArray();

            // Without declared combos, any item pointing at a combo is an error; with none
            // referenced, there is nothing to check.
            if (order.Combos == null || order.Combos.Length == 0)
            {
                if (comboOrderItems.Length != 0)
                    throw new OrderValidationException(requestId, ErrorCode.InvalidReferenceToCombo, 
                        "Order item has reference to combo while combo is not specified.", TransportLocalResources.InvalidReferenceToCombo);
                return;
            }

            // Combo ids must be unique, which also leaves at most one match for the
            // SingleOrDefault lookup below.
            var duplicatedCombo = order.Combos.FirstDuplicateOrDefault(c => c.Id);
            if (duplicatedCombo != null)
            {
                throw new OrderValidationException(requestId, ErrorCode.ComboDuplicated, 
                    $"Combo is duplicated: {duplicatedCombo.Id}.", TransportLocalResources.ComboDuplicated);
            }

            // Items are grouped by ComboId alone, so two ComboItemInformation values with the same
            // ComboId land in one group.
            foreach (var itemGroup in comboOrderItems.GroupBy(i => i.ComboItemInformation, i => i, EqualityComparerByKey<ComboItemInformation>.Create(x => x.ComboId)))
            {
                var comboId = itemGroup.Key.ComboId;

                var combo = order.Combos.SingleOrDefault(c => c.Id == comboId);

                if (combo == null)
                {
                    throw new OrderValidationException(requestId, ErrorCode.InvalidReferenceToCombo,
                        $"Order item has reference to combo while combo is not specified: {comboId}.",
                        TransportLocalResources.InvalidReferenceToCombo);
                }

                // For example, a combo with Amount 2 and items with amounts 2 and 1 fails here.
                if (itemGroup.Any(item => item.Amount != combo.Amount))
                {
                    throw new OrderValidationException(requestId, ErrorCode.InvalidComboItemsAmount,
                        $"Combo and its order items should have the same amount: {comboId}.",
                        TransportLocalResources.InvalidComboItemsAmount);
                }
            }
        }

    }
}
