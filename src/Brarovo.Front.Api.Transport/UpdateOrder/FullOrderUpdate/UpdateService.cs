/*
 * Applies a full update to a delivery order and then checks that the resulting order really
 * reflects what the request asked for. FullOrderUpdate passes the request to DeliveryUpdater,
 * converts the changed order back into the transport shape, and runs a chain of validators. Each
 * validator compares one area (card info, discounts, items, combos, payments, comment) and adds a
 * flag to a shared set of inconsistent entities; an empty set means success. If validation throws
 * anything other than OrderValidationException, the error is logged and turned into a "may be
 * inconsistent" error code. An OrderValidationException reaches the caller unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iikoTransport.Logging;
using iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder;
using iikoTransport.OrdersService.Contracts.Front.Outcoming;
using iikoTransport.Utils;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.TranportConverters;
using OrderBase = iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderBase;
using Brarovo.Framework.Common;
using CompoundOrderItem = iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CompoundOrderItem;
using ProductOrderItem = iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.ProductOrderItem;
using Order = iikoTransport.OrdersService.Contracts.Front.Outcoming.Order;

namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate
{
    public class UpdateService
    {
        /// <summary>
        /// Created once per UpdateService instance and does the actual changes to the order. This
        /// class only checks the result afterwards.
        /// </summary>
        private readonly DeliveryUpdater deliveryUpdater = new DeliveryUpdater();
        private readonly ILog log = PluginContext.Log;

        /// <summary>
        /// Returns the converted order, the flagged entities and an error code. The code is null
        /// when everything matched, InconsistentUpdates when validation ran but found differences,
        /// and MayBeInconsistentUpdates when validation itself threw.
        /// </summary>
        public FullOrderUpdateResult FullOrderUpdate(IOperationService operationService, FullOrderUpdateRequest request, Data.Orders.IDeliveryOrder order)
        {
            if (operationService == null) throw new ArgumentNullException("operationService");
            if (request == null) throw new ArgumentNullException("request");
            if (order == null) throw new ArgumentNullException("order");

            log.Info("Start apply update changes");
            // Changes are applied before any validation, and exceptions thrown here are not caught
            // in this method.
            var applyChangesResult = deliveryUpdater.ApplyChanges(operationService, request, order);

            log.Info("Start validation after update");
            ValidateAfterUpdateResult validateResult;
            // validateResult is assigned on both return paths of TryValidateAppliedChanges. Only
            // an escaping OrderValidationException leaves it unused.
            var validationRes = TryValidateAppliedChanges(operationService, request, applyChangesResult, out validateResult);
            var errorCode = (ErrorCode?)null;
            if (!validationRes)
            {
                errorCode = ErrorCode.MayBeInconsistentUpdates;
            }

            // Testing validationRes first keeps the MayBeInconsistentUpdates code. After a caught
            // exception, validateResult.Success is also false and would otherwise overwrite it
            // with InconsistentUpdates.
            if (validationRes && !validateResult.Success)
            {
                errorCode = ErrorCode.InconsistentUpdates;
            }

            // TransportOrder can be null here if the conversion step was the part that threw.
            return new FullOrderUpdateResult(validateResult.TransportOrder, validateResult.InconsistentEntities, errorCode);
        }

        /// <summary>
        /// Returns false only when the conversion or a validator threw something other than
        /// OrderValidationException. In that case the out result carries the flags added before the
        /// throw, plus the converted order if conversion had finished.
        /// </summary>
        private bool TryValidateAppliedChanges(IOperationService operationService, FullOrderUpdateRequest request,
            ApplyChangesResult applyChangesResult, out ValidateAfterUpdateResult validateResult)
        {
            if (operationService == null) throw new ArgumentNullException("operationService");
            if (request == null) throw new ArgumentNullException("request");
            if (applyChangesResult == null) throw new ArgumentNullException("applyChangesResult");

            // A single set is shared by every validator, so the same entity flagged several times
            // is recorded once.
            var inconsistentEntities = new HashSet<UpdatingEntity>();
            UpdateOrderRequest transportOutOrder = null;
            var isSuccess = true;
            try
            {
                log.Info("Start TransportOrdersConverter.FrontOut.Convert");
                // The converted order, not the domain order, is what every validator compares
                // against the request.
                transportOutOrder = TransportOrdersConverter.FrontOut.Convert(applyChangesResult.Order, null);
                log.Info("Success TransportOrdersConverter.FrontOut.Convert");
                validateResult = ValidateAppliedChanges(operationService, request, transportOutOrder, inconsistentEntities, applyChangesResult.ProcessPrepaymentsFailed);
                log.Info($"Completed ValidateChangesAppliedSuccess, valid: {validateResult.Success}," +
                         $" {validateResult.InconsistentEntities.ToJson()}");
                // The full request and converted order are logged only on a mismatch, to keep
                // successful updates out of the log.
                if (!validateResult.Success)
                {
                    log.Info($"FullOrderUpdateRequest: {request.ToJson()}");
                    log.Info($"transportOutOrder: {transportOutOrder.ToJson()}");
                }
            }
            catch (Exception ex) when (!(ex is OrderValidationException))
            {
                // The exception filter above lets OrderValidationException, such as a missing
                // discount card, escape to the caller instead of being downgraded to a soft
                // failure.
                log.Error("ValidateChangesAppliedSuccess finished with exception", ex);
                isSuccess = false;
                validateResult = new ValidateAfterUpdateResult(false, transportOutOrder, inconsistentEntities.ToArray());
            }

            return isSuccess;
        }

        /// <summary>
        /// Validators only ever add flags and never remove them, so the order of calls does not
        /// change the outcome. Success simply means nothing was flagged.
        /// </summary>
        private ValidateAfterUpdateResult ValidateAppliedChanges(IOperationService operationService, FullOrderUpdateRequest request,
            UpdateOrderRequest transportOutOrder, HashSet<UpdatingEntity> inconsistentEntities, bool processPaymentsFailed)
        {
            if (operationService == null) throw new ArgumentNullException("operationService");
            if (request == null) throw new ArgumentNullException("request");
            if (transportOutOrder == null) throw new ArgumentNullException("transportOutOrder");
            if (inconsistentEntities == null) throw new ArgumentNullException("inconsistentEntities");

            // A failed prepayment step flags Payments up front. ValidatePayments then skips its
            // comparison so it does not report the same gap again.
            if (processPaymentsFailed)
            {
                inconsistentEntities.Add(UpdatingEntity.Payments);
            }
            ValidateIikoCardInfo(request, transportOutOrder, inconsistentEntities);
            ValidateDiscounts(operationService, request, transportOutOrder, inconsistentEntities);
            ValidateItems(request, transportOutOrder, inconsistentEntities);
            ValidateCombos(request, transportOutOrder, inconsistentEntities);
            ValidatePayments(request, transportOutOrder, inconsistentEntities, processPaymentsFailed);
            ValidateComment(request, transportOutOrder, inconsistentEntities);

            return new ValidateAfterUpdateResult(!inconsistentEntities.Any(), transportOutOrder, inconsistentEntities.ToArray());
        }

        private void ValidateIikoCardInfo(FullOrderUpdateRequest request, UpdateOrderRequest transportOutOrder, HashSet<UpdatingEntity> inconsistentEntities)
        {
            // Missing info, and info with neither a coupon nor manual conditions, both count as
            // empty. The input side reads ApplicableManualConditions, the output side reads
            // AppliedManualConditions.
            bool IsNullOrEmpty(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.IikoCard5Info iikoCard5Info)
            {
                return iikoCard5Info == null || (iikoCard5Info.Coupon == null && iikoCard5Info.ApplicableManualConditions.NullOrEmpty());
            }

            bool OutIsNullOrEmpty(global::iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.IikoCard5Info iikoCard5Info)
            {
                return iikoCard5Info == null || (iikoCard5Info.Coupon == null && iikoCard5Info.AppliedManualConditions.NullOrEmpty());
            }

            if (request == null) throw new ArgumentNullException("request");
            if (transportOutOrder == null) throw new ArgumentNullException("transportOutOrder");
            if (inconsistentEntities == null) throw new ArgumentNullException("inconsistentEntities");

            log.Info("Start ValidateIikoCardInfo");

            var outIsIikoCardCouponEmpty = OutIsNullOrEmpty(transportOutOrder.IikoCard5Info);
            var inIsIikoCardCouponEmpty = IsNullOrEmpty(request.Order.IikoCard5Info);

            // This is an exclusive-or on emptiness. For example, if the request carries a coupon
            // but the converted order has no card info, only one side is empty and the card
            // discounts are flagged.
            if (!inIsIikoCardCouponEmpty && outIsIikoCardCouponEmpty
                || inIsIikoCardCouponEmpty && !outIsIikoCardCouponEmpty)
            {
                log.Info($"{(outIsIikoCardCouponEmpty ? "Output" : "Input")} discount is empty, other is not!");
                inconsistentEntities.Add(UpdatingEntity.IikoCardDiscounts);
            }
            else if (request.Order.IikoCard5Info != null && transportOutOrder.IikoCard5Info != null
                     && !OrderComparer.EqualsTo(transportOutOrder.IikoCard5Info, request.Order.IikoCard5Info))
            {
                // This branch is reached only when both sides are empty or both are non-empty.
                // Whenever both objects exist they are compared in full, even if both count as
                // empty.
                log.Info("Discounts are not equal!");
                inconsistentEntities.Add(UpdatingEntity.IikoCardDiscounts);
            }

            // The flag is read back from the shared set rather than from a local variable, so it
            // reflects every branch above.
            var isSuccess = !inconsistentEntities.Contains(UpdatingEntity.IikoCardDiscounts);
            log.Info($"Completed ValidateIikoCardInfo, valid: {isSuccess}");
            if (!isSuccess)
            {
                // An empty side is logged as "null" even when an object with no coupon and no
                // conditions exists.
                log.Info($"inIikoCard5Info: {(inIsIikoCardCouponEmpty ? "null" : request.Order.IikoCard5Info.ToJson())}");
                log.Info($"outIikoCard5Info: {(outIsIikoCardCouponEmpty ? "null" : transportOutOrder.IikoCard5Info.ToJson())}");
            }
        }

        private void ValidateDiscounts(IOperationService operationService, FullOrderUpdateRequest request,
            UpdateOrderRequest transportOutOrder, HashSet<UpdatingEntity> inconsistentEntities)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (transportOutOrder == null) throw new ArgumentNullException("transportOutOrder");
            if (operationService == null) throw new ArgumentNullException("operationService");
            if (inconsistentEntities == null) throw new ArgumentNullException("inconsistentEntities");

            log.Info("Start ValidateDiscounts");

            // The check runs only when the request names a card and the converted order has a
            // discount list. If the output list is null, nothing is checked.
            if (request.Order.DiscountsInfo != null && transportOutOrder.Discounts != null
                && request.Order.DiscountsInfo.Card != null)
            {
                // The card is found by matching its number against the request card's Track value.
                var discountCard = operationService.GetDiscountCards().FirstOrDefault(dc => dc.CardNumber == request.Order.DiscountsInfo.Card.Track);
                var cardDiscountType = discountCard != null ? operationService.GetDiscountTypeById(discountCard.DiscountType.Id) : null;
                // A card that is not found, and a card whose discount type cannot be resolved,
                // both raise a hard error instead of adding a flag.
                if (cardDiscountType == null)
                {
                    log.Info("Discount card not found");
                    throw new OrderValidationException(request.Order.Id, ErrorCode.DiscountCardNotFound,
                        $"Discount card not found by slip {request.Order.DiscountsInfo.Card.Track}.",
                        Localization.Resources.TransportLocalResources.DiscountCardNotFound, null);
                }

                // Only the presence of some discount of the card's type is required. Its amount is
                // not compared.
                var discount = transportOutOrder.Discounts.FirstOrDefault(d => d.DiscountType.Id == cardDiscountType.Id);
                if (discount == null)
                {
                    log.Info($"Missed discount added by card {discountCard.CardNumber} {cardDiscountType.Name}");
                    inconsistentEntities.Add(UpdatingEntity.Discounts);
                }
            }
            log.Info($"Completed ValidateDiscounts, valid: {!inconsistentEntities.Contains(UpdatingEntity.Discounts)}");
        }

        private void ValidateItems(FullOrderUpdateRequest request, UpdateOrderRequest transportOutOrder, HashSet<UpdatingEntity> inconsistentEntities)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (transportOutOrder == null) throw new ArgumentNullException("transportOutOrder");
            if (inconsistentEntities == null) throw new ArgumentNullException("inconsistentEntities");

            log.Info("Start ValidateItems");

            // Request items are split by type. Items that are neither product nor compound are not
            // checked.
            var inProductItems = request.Order.Items.OfType<ProductOrderItem>().ToArray();
            var inCompoundProductItems = request.Order.Items.OfType<CompoundOrderItem>().ToArray();

            // Deleted output items are excluded, so a request item that only matches a deleted
            // line counts as absent.
            var outProductItems = transportOutOrder.Items.OfType<Order.ProductOrderItem>()
                .Where(item => item.Deleted == null).ToArray();
            var outCompoundProductItems = transportOutOrder.Items.OfType<Order.CompoundOrderItem>()
                .Where(item => item.Deleted == null).ToArray();

            // The check runs one way only. Each request item must have an equal output item, extra
            // output items are never flagged, and two identical request items can both be
            // satisfied by the same output item.
            foreach (var inProductItem in inProductItems)
            {
                if (outProductItems.FirstOrDefault(outProductItem => OrderComparer.EqualsTo(outProductItem, inProductItem)) == null)
                {
                    log.Info($"Required product item is absent in order: {inProductItem.PositionId}");
                    inconsistentEntities.Add(UpdatingEntity.Items);
                }
            }

            foreach (var inCompoundProductItem in inCompoundProductItems)
            {
                if (outCompoundProductItems.FirstOrDefault(outCompoundProductItem => OrderComparer.EqualsTo(outCompoundProductItem, inCompoundProductItem)) == null)
                {
                    log.Info($"Required compound item is absent in order: {inCompoundProductItem.PrimaryComponent.PositionId}");
                    inconsistentEntities.Add(UpdatingEntity.Items);
                }
            }

            var isSuccess = !inconsistentEntities.Contains(UpdatingEntity.Items);
            if (!isSuccess)
            {
                log.Info($"inProductItems: {inProductItems.ToJson()}");
                log.Info($"inCompoundProductItems: {inCompoundProductItems.ToJson()}");
                log.Info($"outProductItems: {outProductItems.ToJson()}");
                log.Info($"outCompoundProductItems: {outCompoundProductItems.ToJson()}");
            }

            log.Info($"Completed ValidateItems, valid: {isSuccess}");
        }

        private void ValidateCombos(FullOrderUpdateRequest request, UpdateOrderRequest transportOutOrder, HashSet<UpdatingEntity> inconsistentEntities)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (transportOutOrder == null) throw new ArgumentNullException("transportOutOrder");
            if (inconsistentEntities == null) throw new ArgumentNullException("inconsistentEntities");

            log.Info("Start ValidateCombos");

            // A null combo list counts as empty. For example, two combos in the request against
            // one in the order flags Combos and skips the per-combo comparison.
            if (request.Order.Combos.EmptyIfNull().Length != transportOutOrder.Combos.EmptyIfNull().Length)
            {
                log.Info($"Count of combos in request doesn`t match count of combos in order");
                inconsistentEntities.Add(UpdatingEntity.Combos);
            }
            else if (request.Order.Combos != null && transportOutOrder.Combos != null)
            {

                List<Order.OrderItem> itemsInOutCombos;
                List<OrderItem> itemsInInCombos;

                // Items are split by combo membership on each side, and only the combo members are
                // kept. The remaining items are discarded.
                request.Order.Items.Split(i => i.ComboItemInformation != null, out itemsInInCombos, out _);
                transportOutOrder.Items.Split(i => i.ComboInformation != null, out itemsInOutCombos, out _);

                foreach (var inCombo in request.Order.Combos)
                {
                    // Request items are grouped per combo by ComboId. The output side passes every
                    // combo member item to the comparer, which pairs them with each output combo.
                    var itemsInInCombo = itemsInInCombos.Where(i => i.ComboItemInformation.ComboId == inCombo.Id).ToArray();
                    if (transportOutOrder.Combos.FirstOrDefault(outCombo => OrderComparer.EqualsTo(outCombo, itemsInOutCombos.ToArray(), inCombo, itemsInInCombo)) == null)
                    {
                        log.Info($"Required combo is absent in order: {inCombo.Id}");
                        inconsistentEntities.Add(UpdatingEntity.Combos);
                    }
                }
            }

            log.Info($"Completed ValidateCombos, valid: {!inconsistentEntities.Contains(UpdatingEntity.Combos)}");
        }

        private void ValidatePayments(FullOrderUpdateRequest request, UpdateOrderRequest transportOutOrder, HashSet<UpdatingEntity> inconsistentEntities, bool processPaymentsFailed)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (transportOutOrder == null) throw new ArgumentNullException("transportOutOrder");
            if (inconsistentEntities == null) throw new ArgumentNullException("inconsistentEntities");

            log.Info("Start ValidatePayments");

            // When prepayment processing failed, Payments is already flagged and the output
            // payments are not expected to match, so the comparison is skipped.
            if (!processPaymentsFailed)
            {
                // The count check and the per-payment check both run and add the same flag. For
                // example, with three requested payments and two in the order, the count check
                // flags Payments whether or not every requested payment is found.
                if (request.Order.Payments.EmptyIfNull().Length != transportOutOrder.Payments.EmptyIfNull().Length)
                {
                    log.Info("Count of payments in request doesn`t match count of payments in order");
                    inconsistentEntities.Add(UpdatingEntity.Payments);
                }

                if (request.Order.Payments != null && transportOutOrder.Payments != null)
                {
                    foreach (var inPayment in request.Order.Payments)
                    {
                        // A payment matches on type id, sum and prepay flag, each compared with
                        // ==, so a different sum for the same type is reported as absent.
                        if (transportOutOrder.Payments.FirstOrDefault(
                            outPayment => outPayment.PaymentType.Id == inPayment.PaymentTypeId && outPayment.Sum == inPayment.Sum && outPayment.IsPrepay == inPayment.IsPrepay) == null)
                        {
                            log.Info($"Required payment is absent in order: {inPayment.PaymentTypeId} {inPayment.Sum}");
                            inconsistentEntities.Add(UpdatingEntity.Payments);
                        }
                    }
                }
            }

            log.Info($"Completed ValidatePayments, valid: {!inconsistentEntities.Contains(UpdatingEntity.Payments)}");
        }

        private void ValidateComment(FullOrderUpdateRequest request, UpdateOrderRequest transportOutOrder, HashSet<UpdatingEntity> inconsistentEntities)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (transportOutOrder == null) throw new ArgumentNullException("transportOutOrder");
            if (inconsistentEntities == null) throw new ArgumentNullException("inconsistentEntities");

            log.Info("Start ValidateComment");

            // The comment is checked only when the request's Add part carries a comment. Otherwise
            // the order comment is not validated at all.
            if ((request.Add?.Comment != null) && (transportOutOrder.Comment != request.Add.Comment))
            {
                log.Info("Comment in request doesn`t match order comment");
                inconsistentEntities.Add(UpdatingEntity.Comment);
            }

            // No valid or invalid status is logged here, unlike the other validators. The outcome
            // shows only through the Comment flag in the shared set.
            log.Info("Completed ValidateComment");
        }
    }
}
