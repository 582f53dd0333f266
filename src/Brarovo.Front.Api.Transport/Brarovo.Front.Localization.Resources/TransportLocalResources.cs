/*
 * English texts for the cloud transport: captions, notifications about orders, deliveries,
 * reservations and banquets changed from the cloud, ride errors, and messages for rejected or
 * failed incoming requests. All are const, so their values are copied into every assembly that
 * uses them when it compiles, and a change takes effect only after those assemblies are rebuilt.
 * Strings with placeholders are composite formats whose argument count and order must match the
 * calls that fill them.
 */
namespace Brarovo.Front.Localization.Resources
{
    public static class TransportLocalResources
    {
        public const string Transport = "Cloud transport";
        public const string TransportButton = "Cloud transport status";
        public const string EntityAlreadyInUse = "An order changed by the cloud is being edited at this terminal. Close it so that the changes can be applied.";

        /// <summary>
        /// Argument 0 is the order number and argument 1 the delivery time. The :g specifier prints
        /// a DateTime with the current culture's short date and short time patterns.
        /// </summary>
        public const string DeliveryCreatedFrontNotificationMessageFormat = "New delivery order #{0} received, to be delivered at {1:g}.";
        public const string DeliveryChangedFrontNotificationMessageFormat = "Delivery order #{0} (to be delivered at {1:g}) was changed.";
        public const string DeliveryCancelledFrontNotificationMessageFormat = "Delivery order #{0} (to be delivered at {1:g}) was cancelled.";
        /// <summary>
        /// Argument 1 is inserted as given, so several tables must already be joined into one text
        /// before formatting.
        /// </summary>
        public const string OrderCreatedFrontNotificationMessageFormat = "New order #{0} received for table(s) {1}.";
        public const string OrderChangedFrontNotificationMessageFormat = "Order #{0} was changed.";
        public const string OrderCancelledFrontNotificationMessageFormat = "Order #{0} for table(s) {1} was cancelled.";
        /// <summary>
        /// Reservations carry no number: argument 0 is the time and argument 1 the tables.
        /// </summary>
        public const string ReserveCreatedFrontNotificationMessageFormat = "New reservation at {0:g} for table(s) {1}.";
        public const string ReserveChangedFrontNotificationMessageFormat = "Reservation at {0:g} for table(s) {1} was changed.";
        public const string ReserveCancelledFrontNotificationMessageFormat = "Reservation at {0:g} for table(s) {1} was cancelled.";
        /// <summary>
        /// Banquets take three arguments in this order: number, time, tables.
        /// </summary>
        public const string BanquetCreatedFrontNotificationMessageFormat = "New banquet #{0} at {1:g} for table(s) {2}.";
        public const string BanquetChangedFrontNotificationMessageFormat = "Banquet #{0} at {1:g} for table(s) {2} was changed.";
        public const string BanquetCancelledFrontNotificationMessageFormat = "Banquet #{0} at {1:g} for table(s) {2} was cancelled.";

        /// <summary>
        /// Plain texts, with no placeholders, for the outcomes of a ride request to a delivery
        /// service.
        /// </summary>
        public const string RideErrorDuplicate = "The ride has already been requested.";
        public const string RideErrorEcsNotFound = "The delivery service was not found.";
        public const string RideErrorOrganizationNotFound = "The restaurant was not found by the delivery service.";
        public const string RideErrorOrderNotFound = "The order was not found by the delivery service.";
        public const string RideErrorIncorrectOrderStatus = "The order status does not allow a ride.";
        public const string RideErrorHttpError = "The delivery service could not be reached.";
        public const string RideErrorPriceTooHigh = "The ride price is too high.";

        /// <summary>
        /// Shown when a change sent by the cloud could not be applied to an order or delivery.
        /// </summary>
        public const string ProblemAddOrderItems = "Failed to add items sent by the cloud to the order.";
        public const string ProblemAddOrderPayments = "Failed to add payments sent by the cloud to the order.";
        public const string ProblemUpdateDeliveryCourier = "Failed to change the courier as requested by the cloud.";
        public const string ProblemUpdateDeliveryEcs = "Failed to change the delivery service as requested by the cloud.";
        public const string ProblemUpdateDeliveryPayments = "Failed to change the payments as requested by the cloud.";
        public const string ProblemUpdateDeliveryStatus = "Failed to change the delivery status as requested by the cloud.";

        /// <summary>
        /// Reasons an incoming request is rejected because an entity it refers to is missing.
        /// </summary>
        public const string OrderNotFound = "The order was not found.";
        public const string OrderTypeNotFound = "The order type was not found.";
        public const string PaymentTypeNotFound = "The payment type was not found.";
        public const string DiscountCardNotFound = "The discount card was not found.";
        public const string MarketingSourceNotFound = "The marketing source was not found.";
        public const string ProductNotFound = "The product was not found.";
        public const string ProductSizeNotFound = "The product size was not found.";
        public const string ProductGroupNotFound = "The product group was not found.";
        public const string UserNotFound = "The employee was not found.";

        public const string OrderAlreadyExists = "An order with this id already exists.";
        public const string OrderStatusChangedInFront = "The order status was changed at the restaurant checkout.";
        /// <summary>
        /// Takes the order in argument 0; the payment-type formats below also take one argument and
        /// put it in double quotes, escaped as \" in the literal.
        /// </summary>
        public const string OrderItemsNotExists = "Order {0} has no items.";
        public const string NonUnqiueOrderItemPosition = "Order item positions are not unique.";
        public const string EmptyOrderItemPosition = "An order item position is empty.";
        public const string DiscountItemDuplicatePositions = "A discount refers to the same position more than once.";
        public const string DiscountItemPositionNotFound = "A discount refers to a position that is not in the order.";
        public const string InvalidDiscountItem = "A discount must have discounts or a card specified.";
        public const string AddressNotSpecified = "The delivery address is not specified.";
        public const string DeliveryDateNotSpecified = "The delivery date is not specified.";
        public const string TooSmallDeliveryDate = "The delivery deadline has already passed.";
        public const string PaymentSumShouldBePositive = "The payment sum must be positive.";
        public const string PaymentTypeCanNotBeUsedAsExternalFormat = "Payment type \"{0}\" cannot be used as an external payment.";
        public const string PaymentItemCanNotBeExternalProcessedFormat = "Payment type \"{0}\" cannot be processed externally.";
        public const string ModifierDuplicated = "A modifier is specified more than once.";
        public const string ComboDuplicated = "A combo is specified more than once.";
        public const string InvalidReferenceToCombo = "An order item refers to a combo that is not in the order.";
        public const string InvalidComboItemsAmount = "A combo and its items must have the same amount.";
        public const string CustomerPhoneNotSpecified = "The customer phone is not specified.";
        public const string CustomerNameNotSpecified = "The customer name is not specified.";

        /// <summary>
        /// A name with no surname uses only argument 0; otherwise arguments 0 and 1 are joined by
        /// one space, so "X" and "Y" give "X Y".
        /// </summary>
        public const string NameWithEmptySurnameFormat = "{0}";
        public const string NameSurnameFormat = "{0} {1}";
    }
}
