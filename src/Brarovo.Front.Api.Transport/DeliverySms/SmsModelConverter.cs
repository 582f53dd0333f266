/*
 * Converts a delivery order and the other deliveries it was split with from the data-layer
 * interfaces into the TemplateModel objects used for delivery SMS templates. ConvertDelivery is
 * the only public method, and it fans out to one private converter per nested part: order, items,
 * modifiers, products, payments, users, customer and address. Totals, items and payments are
 * gathered across the whole split set, while identity, times, status and contact data come from
 * the single delivery passed in. Status enums are translated through switches that throw
 * ArgumentOutOfRangeException for any value they do not list. The class holds no state, so calls
 * do not depend on each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Transport.DeliverySms.Extensions;
using Brarovo.Front.Api.Transport.DeliverySms.TemplateModel;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Api.Transport.DeliverySms
{
    /// <summary>
    /// Without an access modifier the class is internal, so only code in this assembly can call it.
    /// </summary>
    static class SmsModelConverter
    {
        /// <summary>
        /// Optional parts (client, courier, operator, address, marketing source) become null when
        /// absent rather than failing. Required parts (the order, its items, payments and products)
        /// throw if they are missing or malformed.
        /// </summary>
        public static Delivery ConvertDelivery(IDeliveryOrder delivery, IReadOnlyCollection<IDeliveryOrder> splitDeliveries)
        {
            if (delivery == null)
                throw new ArgumentNullException("delivery");
            if (splitDeliveries == null)
                throw new ArgumentNullException("splitDeliveries");
            // ConvertOrder sums items and payments over splitDeliveries alone. If the set left out
            // delivery itself, its own items and sums would be missing from the result. Contains
            // uses the elements' default equality.
            if (!splitDeliveries.Contains(delivery))
                throw new InvalidOperationException("splitDeliveries must contains delivery");

            var order = ConvertOrder(delivery, splitDeliveries);
            // The null checks are made here because the converters called below reject null input.
            var client =    delivery.Client != null ? ConvertCustomer(delivery.Client) : null;
            var courier =   delivery.Courier != null ? ConvertUser(delivery.Courier) : null;
            var deliveryOperator = delivery.DeliveryOperator != null ? ConvertUser(delivery.DeliveryOperator) : null;
            var status = ConvertDeliveryStatus(delivery.DeliveryStatus);
            var address =   delivery.Address != null ? ConvertAddress(delivery.Address) : null;
            // The null-conditional yields a null name when there is no marketing source.
            var marketingSourceName = delivery.MarketingSource?.Name;

            return new Delivery(
                id: delivery.Id,
                order: order,
                customer: client,
                number: delivery.Number,
                courier: courier,
                deliveryOperator: deliveryOperator,
                status: status,
                phone: delivery.Phone,
                email: delivery.Email,
                comment: delivery.Comment,
                address: address,
                createTime: delivery.CreateTime,
                expectedDeliverTime: delivery.ExpectedDeliverTime,
                confirmTime: delivery.ConfirmTime,
                billTime: delivery.BillTime,
                printTime: delivery.PrintTime,
                sendTime: delivery.SendTime,
                actualDeliverTime: delivery.ActualDeliverTime,
                closeTime: delivery.CloseTime,
                predictedCookingCompleteTime: delivery.PredictedCookingCompleteTime,
                predictedDeliveryTime: delivery.PredictedDeliveryTime,
                duration: delivery.Duration,
                sourceKey: delivery.OriginName,
                hasProblem: delivery.HasProblem,
                problemComment: delivery.ProblemComment,
                splitBetweenPersons: delivery.SplitBetweenPersons,
                personsCount: delivery.EstimatedGuestsCount,
                marketingSourceName: marketingSourceName,
                indexInCourierRoute: delivery.IndexInCourierRoute
            );
        }

        /// <summary>
        /// Folds the data-layer statuses into seven template statuses. For example, CookingStarted
        /// and AssignedToCourier both become New, and ReadyForDispatch becomes Waiting. Any value
        /// not listed here throws.
        /// </summary>
        private static Delivery.DeliveryStatus ConvertDeliveryStatus(DeliveryStatus status)
        {
            switch (status)
            {
                case DeliveryStatus.NotConfirmed:
                case DeliveryStatus.Unconfirmed:
                    return Delivery.DeliveryStatus.Unconfirmed;

                case DeliveryStatus.NoCourier:
                case DeliveryStatus.New:
                case DeliveryStatus.CookingStarted:
                case DeliveryStatus.CookingCompleted:
                case DeliveryStatus.AssignedToOperator:
                case DeliveryStatus.AssignedToCourier:
                    return Delivery.DeliveryStatus.New;

                case DeliveryStatus.ReadyForCooking:
                case DeliveryStatus.Waiting:
                case DeliveryStatus.ReadyForDispatch:
                case DeliveryStatus.ReadyForDelivery:
                    return Delivery.DeliveryStatus.Waiting;

                case DeliveryStatus.OnWay:
                    return Delivery.DeliveryStatus.OnWay;

                case DeliveryStatus.Delivered:
                    return Delivery.DeliveryStatus.Delivered;

                case DeliveryStatus.Closed:
                    return Delivery.DeliveryStatus.Closed;

                case DeliveryStatus.Cancelled:
                    return Delivery.DeliveryStatus.Cancelled;

                default:
                    throw new ArgumentOutOfRangeException(string.Format("Unknown delivery status: {0}", status));
            }
        }

        /// <summary>
        /// The id, status, times, number and processedPaymentsSum come from order alone. The items,
        /// payments, fullSum and resultSum span every entry of splitOrders.
        /// </summary>
        private static OrderInfo ConvertOrder(IDeliveryOrder order, IReadOnlyCollection<IDeliveryOrder> splitOrders)
        {
            if (order == null)
                throw new ArgumentNullException("order");
            if (splitOrders == null)
                throw new ArgumentNullException("splitOrders");
            
            var status = ConvertOrderStatus(order.Status);
            // Each item is cast to IOrderCookingItem, so an item of any other type makes Cast
            // throw InvalidCastException. Each cooking item can expand to more than one OrderItem;
            // a compound item gives one or two.
            var items = splitOrders.SelectMany(o => o.Items).Cast<IOrderCookingItem>().SelectMany(ConvertOrderItem).ToList();
            var payments = splitOrders.SelectMany(o => o.Payments).Select(ConvertPaymentItem).ToList();
            var fullSum = splitOrders.Sum(o => o.FullSum);
            var resultSum = splitOrders.Sum(o => o.ResultSum);
            // The change is the amount paid minus the amount due, floored at zero, and it sums
            // every payment item whatever its status. For example, payments of 1000 and 500
            // against a resultSum of 1200 give 300. A single payment of 1000 gives max(-200, 0) =
            // 0.
            var remainingSum = Math.Max(payments.Sum(p => p.Sum) - resultSum, 0);
            
            return new OrderInfo(
                id: order.Id,
                fullSum: fullSum,
                resultSum: resultSum,
                changeSum: remainingSum,
                status: status,
                openTime: order.OpenTime,
                billTime: order.BillTime,
                closeTime: order.CloseTime,
                number: order.Number,
                processedPaymentsSum: order.ProcessedPaymentsSum,
                items: items,
                paymentItems: payments
            );
        }

        /// <summary>
        /// A one-to-one mapping of the four order statuses; any other value throws.
        /// </summary>
        private static OrderInfo.OrderStatus ConvertOrderStatus(OrderStatus status)
        {
            switch (status)
            {
                case OrderStatus.New:
                    return OrderInfo.OrderStatus.New;

                case OrderStatus.Bill:
                    return OrderInfo.OrderStatus.Bill;

                case OrderStatus.Closed:
                    return OrderInfo.OrderStatus.Closed;

                case OrderStatus.Deleted:
                    return OrderInfo.OrderStatus.Deleted;

                default:
                    throw new ArgumentOutOfRangeException(string.Format("Unknown order status: {0}", status));
            }
        }

        /// <summary>
        /// The status and comment are computed once and shared by every OrderItem this item
        /// produces. A product item becomes a one-element sequence, and a compound item goes
        /// through the iterator. Any other implementation throws ArgumentException naming the item
        /// id and its runtime type.
        /// </summary>
        private static IEnumerable<OrderItem> ConvertOrderItem(IOrderCookingItem item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            
            var status = ConvertOrderItemStatus(item.Status);
            var comment = item.Comment != null ? item.Comment.Comment : null;

            if (item is IOrderProductItem)
            {
                return ConvertOrderItemProduct((IOrderProductItem) item, status, comment).AsSequence();   
            }
            
            if (item is IOrderCompoundItem)
            {
                return ConvertOrderItemCompound((IOrderCompoundItem) item, status, comment);
            }

            throw new ArgumentException(string.Format("Unexpected item {0} of type {1}.", item.Id, item.GetType()));
        }

        /// <summary>
        /// Modifiers are converted with a parentAmount of 1, so a dependent modifier amount is only
        /// rounded, not divided. Math.Round on a decimal rounds to even, so 2.4 gives 2 and 2.5
        /// gives 2.
        /// </summary>
        private static OrderItem ConvertOrderItemProduct(IOrderProductItem productItem, OrderItem.OrderItemStatus itemStatus, string itemComment)
        {
            if (productItem == null)
                throw new ArgumentNullException("productItem");
            
            var product = ConvertProduct(productItem.Product);
            var modifiers = productItem.AssignedModifiers.Select(m => ConvertOrderItemModifier(m, 1)).ToList();

            return new OrderItem(
                id: productItem.Id,
                product: product,
                amount: productItem.Amount,
                price: productItem.Price,
                cost: productItem.Cost,
                resultSum: productItem.ResultSum,
                cookingTime: productItem.CookingTime,
                status: itemStatus,
                deleted: productItem.Deleted,
                comment: itemComment,
                modifiers: modifiers);
        }

        /// <summary>
        /// Runs as an iterator, so nothing executes until it is enumerated. ConvertOrder's ToList
        /// forces enumeration, so any exception surfaces there. Each component's resultSum is its
        /// Cost, and deleted and cookingTime are taken from the compound item for both components.
        /// </summary>
        private static IEnumerable<OrderItem> ConvertOrderItemCompound(IOrderCompoundItem compoundItem, OrderItem.OrderItemStatus itemStatus,
            string itemComment)
        {
            var itemAmount = compoundItem.Amount;
            var primaryComponent = compoundItem.PrimaryComponent;
            var secondaryComponent = compoundItem.SecondaryComponent;
            // With a secondary component the amount is split evenly between the two halves. An
            // amount of 2 gives 1 each, and an amount of 1 gives 0.5 each. Without a secondary
            // component the primary keeps the full amount of 2.
            var componentsAmount = secondaryComponent != null ? compoundItem.Amount / 2 : compoundItem.Amount;

            // Common modifiers are attached only to the primary item, so they appear once. They
            // are divided by the whole item amount. The primary's own modifiers are divided by the
            // per-component amount.
            var modifiers = compoundItem.CommonModifiers.Select(m => ConvertOrderItemModifier(m, itemAmount))
                .Concat(primaryComponent.Modifiers.Select(m => ConvertOrderItemModifier(m, componentsAmount)))
                .ToList();
            var product = ConvertProduct(primaryComponent.Product);
            yield return new OrderItem(
                id: primaryComponent.Id,
                product: product,
                amount: componentsAmount,
                price: primaryComponent.Price,
                cost: primaryComponent.Cost,
                resultSum: primaryComponent.Cost,
                cookingTime: compoundItem.CookingTime,
                status: itemStatus,
                deleted: compoundItem.Deleted,
                comment: itemComment,
                modifiers: modifiers);

            // The second OrderItem reuses the compound's status, comment and deleted flag but
            // carries only the secondary component's own modifiers.
            if (secondaryComponent != null)
            {
                product = ConvertProduct(secondaryComponent.Product);
                modifiers = secondaryComponent.Modifiers.Select(modifierItem => ConvertOrderItemModifier(modifierItem, componentsAmount)).ToList();

                yield return new OrderItem(
                   id: secondaryComponent.Id,
                   product: product,
                   amount: componentsAmount,
                   price: secondaryComponent.Price,
                   cost: secondaryComponent.Cost,
                   resultSum: secondaryComponent.Cost,
                   cookingTime: compoundItem.CookingTime,
                   status: itemStatus,
                   deleted: compoundItem.Deleted,
                   comment: itemComment,
                   modifiers: modifiers);
            }
        }

        /// <summary>
        /// A dependent modifier amount is turned into an amount per parent unit and rounded to a
        /// whole number. For example, 6 over a parent amount of 3 gives 2, and 5 over 2 gives 2.5,
        /// which rounds to 2. A parentAmount of zero makes decimal division throw
        /// DivideByZeroException. Independent modifiers keep their raw amount.
        /// </summary>
        private static OrderItemModifier ConvertOrderItemModifier(IOrderModifierItem item, decimal parentAmount = 1)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            var amount = item.AmountIndependentOfParentAmount ? item.Amount : Math.Round(item.Amount / parentAmount);

            return new OrderItemModifier(
                id: item.Id,
                productName: item.Product.Name,
                amount: amount,
                price: item.Price,
                cost: item.Cost,
                resultSum: item.ResultSum,
                deleted: item.Deleted);
        }

        /// <summary>
        /// A one-to-one mapping of the five item statuses; any other value throws.
        /// </summary>
        private static OrderItem.OrderItemStatus ConvertOrderItemStatus(OrderItemStatus status)
        {
            switch (status)
            {
                case OrderItemStatus.Added:
                    return OrderItem.OrderItemStatus.Added;

                case OrderItemStatus.PrintedNotCooking:
                    return OrderItem.OrderItemStatus.PrintedNotCooking;

                case OrderItemStatus.CookingStarted:
                    return OrderItem.OrderItemStatus.CookingStarted;

                case OrderItemStatus.CookingCompleted:
                    return OrderItem.OrderItemStatus.CookingCompleted;

                case OrderItemStatus.Served:
                    return OrderItem.OrderItemStatus.Served;

                default:
                    throw new ArgumentOutOfRangeException(string.Format("Unknown order item status: {0}", status));
            }
        }

        /// <summary>
        /// A missing category gives a null categoryName. The nutrition values are copied flat out
        /// of FoodValue.
        /// </summary>
        private static Product ConvertProduct(IProduct product)
        {
            if (product == null)
                throw new ArgumentNullException("product");

            var categoryName = product.Category != null ? product.Category.Name : null;

            return new Product(
                id: product.Id,
                name: product.Name,
                fullName: product.FullName,
                description: product.Description,
                foreignName: product.ForeignName,
                descriptionForeign: product.DescriptionForeign,
                kitchenName: product.KitchenName,
                foodValueFat: product.FoodValue.Fat,
                foodValueProtein: product.FoodValue.Protein,
                foodValueCarbohydrate: product.FoodValue.Carbohydrate,
                foodValueCaloricity: product.FoodValue.Caloricity,
                price: product.Price,
                number: product.Number,
                categoryName: categoryName
            );
        }

        /// <summary>
        /// A null payment type makes ConvertPaymentType throw ArgumentNullException.
        /// </summary>
        private static PaymentItem ConvertPaymentItem(IPaymentItem paymentItem)
        {
            if (paymentItem == null)
                throw new ArgumentNullException("paymentItem");
            
            var status = ConvertPaymentStatus(paymentItem.Status);
            var paymentType = ConvertPaymentType(paymentItem.Type);

            return new PaymentItem(
                id: paymentItem.Id,
                sum: paymentItem.Sum,
                type: paymentType,
                status: status,
                isPreliminary: paymentItem.IsPreliminary,
                isExternal: paymentItem.IsExternal,
                isProcessedExternally: paymentItem.IsProcessedExternally,
                isPrepay: paymentItem.IsPrepay);
        }
        
        /// <summary>
        /// isCash is true only for the Cash kind; every other kind gives false.
        /// </summary>
        private static PaymentType ConvertPaymentType(IPaymentType paymentType)
        {
            if (paymentType == null)
                throw new ArgumentNullException("paymentType");

            return new PaymentType(
                id: paymentType.Id,
                name: paymentType.Name,
                isCash: paymentType.Kind == PaymentTypeKind.Cash
            );
        }

        /// <summary>
        /// A one-to-one mapping of the four payment statuses; any other value throws.
        /// </summary>
        private static PaymentItem.PaymentStatus ConvertPaymentStatus(PaymentStatus status)
        {
            switch (status)
            {
                case PaymentStatus.New:
                    return PaymentItem.PaymentStatus.New;

                case PaymentStatus.Processed:
                    return PaymentItem.PaymentStatus.Processed;

                case PaymentStatus.Storned:
                    return PaymentItem.PaymentStatus.Storned;

                case PaymentStatus.Cancelled:
                    return PaymentItem.PaymentStatus.Cancelled;

                default:
                    throw new ArgumentOutOfRangeException(string.Format("Unknown payment status: {0}", status));
            }
        }

        private static User ConvertUser(IUser user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            return new User(
                id: user.Id,
                name: user.Name,
                cellPhone: user.CellPhone
            );
        }

        /// <summary>
        /// The addresses, phones and emails are each converted eagerly with ToList, so the Customer
        /// receives finished lists rather than deferred queries.
        /// </summary>
        private static Customer ConvertCustomer(IClient customer)
        {
            if (customer == null)
                throw new ArgumentNullException("customer");

            var addresses = customer.Addresses.Select(ConvertAddress).ToList();
            var phones = customer.Phones.Select(ConvertPhone).ToList();
            var emails = customer.Emails.Select(ConvertEmail).ToList();

            return new Customer(
                name: customer.Name,
                surname: customer.Surname,
                nick: customer.Nick,
                comment: customer.Comment,
                cardNumber: customer.CardNumber,
                inBlacklist: customer.InBlacklist,
                blacklistReason: customer.BlacklistReason,
                addresses: addresses,
                phones: phones,
                emails: emails);
        }

        private static Phone ConvertPhone(IPhone phone)
        {
            return new Phone(phone.Value);
        }

        private static Email ConvertEmail(IEmail email)
        {
            return new Email(email.Value);
        }

        /// <summary>
        /// The string view comes from the ReducedStringView extension. A missing region or street
        /// gives a null name. Because the city is read through the street, an address without a
        /// street also gets a null city name.
        /// </summary>
        private static Address ConvertAddress(IAddress address)
        {
            var addressInStringView = address.ReducedStringView();
            var regionName = address.Region != null ? address.Region.Name : null;
            var streetName = address.Street != null ? address.Street.Name : null;
            var cityName = address.Street != null ? address.Street.City.Name : null;
            
            return new Address(
                addressInStringView: addressInStringView,
                regionName: regionName,
                streetName: streetName,
                cityName: cityName,
                house: address.House,
                building: address.Building,
                flat: address.Flat,
                entrance: address.Entrance,
                floor: address.Floor,
                doorphone: address.Doorphone,
                additionalInfo: address.AdditionalInfo
            );
        }
    }
}
