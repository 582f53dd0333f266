/*
 * Decides whether an order returned by the orders service (O-prefixed outgoing types) matches the
 * request built for it (I-prefixed incoming types), using EqualsTo extension methods. The
 * comparison works down from combos to product and compound items, then to compound components,
 * and finally to modifier arrays. Each level returns false at the first field that differs.
 * Collections match when their lengths are equal and every outgoing element finds some equal
 * incoming element. No state is kept, and each method only checks its two arguments.
 */
using System.Linq;
using Brarovo.Framework.Common;
using OOrderCombo = iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo;
using OOrderItem = iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem;
using ICombo = iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Combo;
using IOrderItem = iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem;
using OProductOrderItem = iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ProductOrderItem;
using IProductOrderItem = iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.ProductOrderItem;
using OCompoundOrderItem = iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CompoundOrderItem;
using ICompoundOrderItem = iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CompoundOrderItem;
using OCompoundOrderItemComponent = iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CompoundOrderItemComponent;
using ICompoundOrderItemComponent = iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CompoundOrderItemComponent;
using OOrderItemModifier = iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier;
using IModifier = iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Modifier;
using OIikoCard5Info = iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.IikoCard5Info;
using IIikoCard5Info = iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.IikoCard5Info;

namespace Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate
{
    public static class OrderComparer
    {
        /// <summary>
        /// Card info matches when the coupons are equal and the manual condition id lists have
        /// equal counts, with each outgoing id present among the incoming ones. A null list on
        /// either side is treated as empty, so null and empty compare as equal.
        /// </summary>
        public static bool EqualsTo(this OIikoCard5Info outIikoCardInfo, IIikoCard5Info inIikoCardInfo)
        {
            var inManualConditions = inIikoCardInfo.ApplicableManualConditions?.ToArray() ?? new System.Guid[0];
            var outManualConditions = outIikoCardInfo.AppliedManualConditions ?? new System.Guid[0];

            return inIikoCardInfo.Coupon == outIikoCardInfo.Coupon &&
                outManualConditions.Length == inManualConditions.Length &&
                 (outManualConditions.Length == 0 || !outManualConditions.Except(inManualConditions).Any());
        }

        /// <summary>
        /// Position id is checked only when the request carries one, and size only when the
        /// outgoing item has a size. For example, a request without PositionId matches any outgoing
        /// position id. Modifiers are compared last, and only after all scalar fields agree.
        /// </summary>
        public static bool EqualsTo(this OProductOrderItem outProductItem, IProductOrderItem inProductItem)
        {
            if ((!inProductItem.PositionId.HasValue ||
                outProductItem.PositionId.Equals(inProductItem.PositionId)) &&
                outProductItem.Product.Id == inProductItem.ProductId &&
                outProductItem.Amount == inProductItem.Amount &&
                outProductItem.Price == inProductItem.Price &&
                (outProductItem.Size == null || outProductItem.Size.Id == inProductItem.ProductSizeId))
            {
                return outProductItem.Modifiers.EqualsTo(inProductItem.Modifiers);
            }

            return false;
        }

        /// <summary>
        /// The combo header fields must match first. Then the outgoing items whose
        /// ComboInformation.ComboId equals this combo's id are compared with the request's combo
        /// items. The counts must match, and each selected outgoing item needs an incoming item of
        /// the same kind (product or compound) that equals it. One incoming item may satisfy
        /// several outgoing ones.
        /// </summary>
        public static bool EqualsTo(this OOrderCombo outCombo, OOrderItem[] itemsInOutCombos, ICombo inCombo,
            IOrderItem[] itemsInInCombo)
        {
            var outComboItems = itemsInOutCombos.Where(i => i.ComboInformation.ComboId == outCombo.Id).ToArray();

            if (outCombo.Id == inCombo.Id &&
                outCombo.Amount == inCombo.Amount &&
                outCombo.Price == inCombo.Price &&
                (outCombo.Size == null || outCombo.Size.Id == inCombo.SizeId) &&
                outCombo.SourceId == inCombo.SourceId &&
                outComboItems.Length == itemsInInCombo.Length &&
                (outComboItems.Length == 0 ||
                outComboItems.All(outComboItem =>
                    itemsInInCombo.Any(inComboItem =>
                    {

                        if (outComboItem is OProductOrderItem productItem &&
                            inComboItem is IProductOrderItem requestProductItem)
                        {
                            return productItem.EqualsTo(requestProductItem);
                        }

                        if (outComboItem is OCompoundOrderItem compoundItem &&
                            inComboItem is ICompoundOrderItem requestCompoundItem)
                        {
                            return compoundItem.EqualsTo(requestCompoundItem);
                        }

                        // Items of differing kinds, or of any kind other than product or compound,
                        // never match.
                        return false;
                    })
                ))
            )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks size, amount and common modifiers first, then the primary component. The
        /// secondary component must be absent on both sides or present and equal on both, so a
        /// secondary on only one side makes the items differ.
        /// </summary>
        public static bool EqualsTo(this OCompoundOrderItem outCompoundProductItem, ICompoundOrderItem inCompoundProductItem)
        {
            if (!outCompoundProductItem.AreEqual(inCompoundProductItem))
                return false;

            if (!outCompoundProductItem.PrimaryComponent.EqualsTo(inCompoundProductItem.PrimaryComponent))
                return false;


            if (outCompoundProductItem.SecondaryComponent != null && inCompoundProductItem.SecondaryComponent != null)
            {
                return outCompoundProductItem.SecondaryComponent.EqualsTo(inCompoundProductItem.SecondaryComponent);
            }

            return outCompoundProductItem.SecondaryComponent == null && inCompoundProductItem.SecondaryComponent == null;
        }

        /// <summary>
        /// Components are compared by position id, product, price and modifiers; amount is not part
        /// of this check.
        /// </summary>
        private static bool EqualsTo(this OCompoundOrderItemComponent outCompoundOrderItemComponent,
            ICompoundOrderItemComponent inCompoundOrderItemComponent)
        {
            return
                outCompoundOrderItemComponent.PositionId == inCompoundOrderItemComponent.PositionId &&
                outCompoundOrderItemComponent.Product.Id == inCompoundOrderItemComponent.ProductId &&
                outCompoundOrderItemComponent.Price == inCompoundOrderItemComponent.Price &&
                outCompoundOrderItemComponent.Modifiers.EqualsTo(inCompoundOrderItemComponent.Modifiers);
        }

        /// <summary>
        /// Size matches when both sides lack a size, or when the outgoing size id equals the
        /// request's size id; a size on only one side fails. Common modifiers are compared only
        /// when size and amount agree.
        /// </summary>
        private static bool AreEqual(this OCompoundOrderItem outCompoundProductItem, ICompoundOrderItem inCompoundProductItem)
        {
            if ((outCompoundProductItem.Size == null && inCompoundProductItem.ProductSizeId == null ||
                outCompoundProductItem.Size != null &&
                outCompoundProductItem.Size.Id == inCompoundProductItem.ProductSizeId) &&
                outCompoundProductItem.Amount == inCompoundProductItem.Amount)
            {

                return outCompoundProductItem.CommonModifiers.EqualsTo(inCompoundProductItem.CommonModifiers);
            }

            return false;
        }

        /// <summary>
        /// Modifier arrays match when they have the same length and each outgoing modifier has an
        /// equal request modifier. For example, two outgoing and two request modifiers pass only if
        /// both outgoing ones find a counterpart. Two empty arrays are equal.
        /// </summary>
        private static bool EqualsTo(this OOrderItemModifier[] outModifiers, IModifier[] inModifiers)
        {
            var outItemModifiers = outModifiers.EmptyIfNull();
            var requestItemModifiers = inModifiers.EmptyIfNull();

            return
                outItemModifiers.Length == requestItemModifiers.Length &&
                (outItemModifiers.Length == 0 ||
                outItemModifiers.All(outM =>
                    requestItemModifiers.Any(inM =>
                        inM.EqualsTo(outM)
                    )
                ));
        }

        /// <summary>
        /// The receiver is the request modifier and the outgoing modifier is the argument. The
        /// product group must be absent on both sides or have equal ids.
        /// </summary>
        private static bool EqualsTo(this IModifier inModifier, OOrderItemModifier outModifier)
        {
            return
                outModifier.PositionId == inModifier.PositionId &&
                outModifier.Product.Id == inModifier.ProductId &&
                outModifier.Amount == inModifier.Amount &&
                outModifier.Price == inModifier.Price &&
                (outModifier.ProductGroup == null && inModifier.ProductGroupId == null ||
                outModifier.ProductGroup != null && outModifier.ProductGroup.Id == inModifier.ProductGroupId);
        }
    }
}
