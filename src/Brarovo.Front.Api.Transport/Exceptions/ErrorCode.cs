using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Transport.Exceptions;

namespace Brarovo.Front.Api.Transport.Exceptions
{
    /// <summary>
    /// Represents a error code.     
    /// </summary>
    [DataContract]
    public enum ErrorCode
    {
        /// <summary>
        /// Common error.
        /// </summary>
        [EnumMember]
        Common = 100,

        /// <summary>
        /// Illegal delivery status.
        /// </summary>
        [EnumMember]
        IllegalDeliveryStatus = 101,

        /// <summary>
        /// Obsolete customer's name not specified.
        /// </summary>
        [EnumMember]
        CustomerNameNotSpecified = 103,

        /// <summary>
        /// Product not fount.
        /// </summary>
        [EnumMember]
        ProductNotFound = 104,

        /// <summary>
        /// Marketing source not found.
        /// </summary>
        [EnumMember]
        MarketingSourceNotFound = 105,

        /// <summary>
        /// Payment type not found.
        /// </summary>
        [EnumMember]
        PaymentTypeNotFound = 106,

        /// <summary>
        /// Product size not found.
        /// </summary>
        [EnumMember]
        ProductSizeNotFound = 107,

        /// <summary>
        /// Product group not found.
        /// </summary>
        [EnumMember]
        ProductGroupNotFound = 108,

        /// <summary>
        /// Order not found.
        /// </summary>
        [EnumMember]
        OrderNotFound = 110,

        /// <summary>
        /// Conception not found.
        /// </summary>
        [EnumMember]
        ConceptionNotFound = 113,

        /// <summary>
        /// Order id is duplicated.
        /// </summary>
        [EnumMember]
        OrderDuplicateId = 117,

        /// <summary>
        /// Не удалось найти терминал по номеру из заказа.
        /// </summary>
        [EnumMember]
        CantFindTerminalById = 118,

        /// <summary>
        /// Терминал разрегистрирован, или был удалён.
        /// </summary>
        [EnumMember]
        TerminalUnregisteredOrDeleted = 119,

        /// <summary>
        /// Invalid phone number.
        /// </summary>
        [EnumMember]
        InvalidPhone = 120,

        /// <summary>
        /// Modifier payment duplicated.
        /// </summary>
        [EnumMember]
        ModifierDuplicated = 121,

        /// <summary>
        /// There is no price for this product on cashdesk. Can't buy it.
        /// </summary>
        [EnumMember]
        ProductCanBuyFromCashdesk = 122,

        /// <summary>
        /// Inconsistent delivery opinion mark.
        /// </summary>
        [EnumMember]
        DeliveryOpinionMarkInvalid = 123,

        /// <summary>
        /// Can not add opinion to the delivery in such status.
        /// </summary>
        [EnumMember]
        WrongDeliveryStatusForOpinion = 124,

        /// <summary>
        /// Custom opinion comment is too long.
        /// </summary>
        [EnumMember]
        OpinionCommentTooLong = 125,

        /// <summary>
        /// SurveyItem not found.
        /// </summary>
        [EnumMember]
        SurveyItemNotFound = 126,

        /// <summary>
        /// PaymentType can not be used as external.
        /// </summary>
        [EnumMember]
        PaymentTypeCanNotBeUsedAsExternal = 127,

        /// <summary>
        /// Delivery point is not specified.
        /// </summary>
        [EnumMember]
        DeliveryPointNotSpecified = 128,

        /// <summary>
        /// Home object by id not found.
        /// </summary>
        [EnumMember]
        HomeNotFound = 129,

        /// <summary>
        /// Iikonet payment additional data invalid.
        /// </summary>
        [EnumMember]
        InvalidPaymentAdditionalData = 130,

        /// <summary>
        /// Iikonet payment external identifier not found.
        /// </summary>
        [EnumMember]
        IikonetPaymentExternalIdNotFound = 131,

        /// <summary>
        /// Iikonet payment sum less than marketing discount.
        /// </summary>
        [EnumMember] IikonetPaymentSumLessThanMarketingDiscount = 132,

        /// <summary>
        /// Discount card not found. 
        /// </summary>
        [EnumMember]
        DiscountCardNotFound = 133,

        /// <summary>
        /// Specified discount card type not enabled in scanning mode mode.
        /// </summary>
        [EnumMember]
        DiscountCardTypeModeForbidden = 134,

        /// <summary>
        /// External payment item should have payment type which should be processed on transport side.
        /// </summary>
        [EnumMember]
        PaymentItemCanNotBeExternalProcessed = 135,

        /// <summary>
        /// Iikocard5 payment external identifier (number) not found.
        /// </summary>
        [EnumMember]
        Iikocard5PaymentExternalIdNotFound = 136,

        /// <summary>
        /// Iikocard5 marketing discount is greater than marketing discount.
        /// </summary>
        [EnumMember]
        Iikocard5PaymentSumLessThanMarketingDiscount = 137,

        /// <summary>
        /// Error during building customData of iikocard5 payment.
        /// </summary>
        [EnumMember]
        Iikocard5PaymentCanNotCreateCustomData = 138,

        /// <summary>
        /// There is no courier with specified id.
        /// </summary>
        [EnumMember]
        CourierIdDoesNotExist = 140,

        /// <summary>
        /// Removed courier specified in order.
        /// </summary>
        [EnumMember]
        CourierDoesNotOwnOrder = 141,

        /// <summary>
        /// Wrong delivery status for this event.
        /// </summary>
        [EnumMember]
        WrongDeliveryStatus = 142,

        /// <summary>
        /// The courier can not be assigned to the order.
        /// </summary>
        [EnumMember]
        CanNotAssignCourierToOrder = 143,

        /// <summary>
        /// User not found by external password.
        /// </summary>
        [EnumMember]
        UserNotFoundByExternalPassword = 150,

        /// <summary>
        /// User not found.
        /// </summary>
        [EnumMember]
        UserNotFound = 151,

        /// <summary>
        /// Credential for validating by iikocard51 service not found.
        /// </summary>
        [EnumMember]
        Iikocard51PaymentCredentialNotFound = 161,

        /// <summary>
        /// Search scope for validating by iikocard51 service not found.
        /// </summary>
        [EnumMember]
        Iikocard51PaymentSearchScopeNotFound = 162,

        /// <summary>
        /// The combo duplicated in the order list.
        /// </summary>
        [EnumMember]
        ComboDuplicated = 163,

        /// <summary>
        /// Combo reference is invalid.
        /// Combo with the specified in the item reference id was not found in the specified in the item guestId.
        /// </summary>
        [EnumMember]
        InvalidReferenceToCombo = 164,

        /// <summary>
        /// Invalid amounts of items in the combo.
        /// </summary>
        [EnumMember]
        InvalidComboItemsAmount = 165,

        /// <summary>
        /// Only one item per guest can be added for the combo.
        /// </summary>
        [EnumMember]
        InvalidComboItemsGuest = 166,

        /// <summary>
        /// Invalid references to guest.
        /// </summary>
        [EnumMember]
        InvalidReferenceToGuest = 167,

        /// <summary>
        /// Duplicated guest ids
        /// </summary>
        [EnumMember]
        GuestDuplicated = 168,

        /// <summary>
        /// Guest name is not specified
        /// </summary>
        [EnumMember]
        GuestNameNotSpecified = 169,

        /// <summary>
        /// Order type not found
        /// </summary>
        [EnumMember]
        OrderTypeNotFound = 170,

        /// <summary>
        /// Order service type does not match self service mode.
        /// </summary>
        [EnumMember]
        OrderServiceTypeDoesNotMatchSelfServiceMode = 171,

        /// <summary>
        /// Delivery date was not specified.
        /// </summary>
        [EnumMember]
        DeliveryDateNotSpecified = 172,

        /// <summary>
        /// Wrong order status
        /// </summary>
        [EnumMember]
        OrderStatusChangedInIikoFront = 173,

        /// <summary>
        /// Additional data in payment is too long
        /// </summary>
        [EnumMember]
        PaymentAdditionalDataTooLong = 174,

        /// <summary>
        /// Payment sum should be positive
        /// </summary>
        [EnumMember]
        PaymentSumShouldBePositive = 175,

        /// <summary>
        /// Discount sum is not specified
        /// </summary>
        [EnumMember]
        DiscountSumNotSpecified = 176,

        /// <summary>
        /// Discount item must be specified either with position or productId/comboId and guestId
        /// </summary>
        [EnumMember]
        InvalidDiscountItem = 177,

        /// <summary>
        /// PreviousSum in order update request differs from the actual product price in the iikoFront
        /// </summary>
        [EnumMember] RequestProductPriceIsNotEqualToFrontPrice = 178,

        /// <summary>
        /// Order items does not exists
        /// </summary>
        [EnumMember]
        OrderItemsNotExists = 179,

        /// <summary>
        /// Entity with not zero revision already exists on iikoTransport
        /// </summary>
        [EnumMember]
        EntityAlreadyInUse = 180,

        /// <summary>
        /// Discount item position not found.
        /// </summary>
        [EnumMember]
        DiscountItemPositionNotFound = 181,

        /// <summary>
        /// Position must be unique among discount items.
        /// </summary>
        [EnumMember]
        DiscountItemDuplicatePositions = 182,

        /// <summary>
        /// Item position must be unique among order items.
        /// </summary>
        [EnumMember]
        NonUnqiueOrderItemPosition = 183,

        /// <summary>
        /// Item position can not be empty.
        /// </summary>
        [EnumMember]
        EmptyOrderItemPosition = 184,

        /// <summary>
        /// Not applicable tips type.
        /// </summary>
        [EnumMember]
        TipsTypeNotApplicable = 185,

        /// <summary>
        /// Incorrect order status, e. g. tried to close an unpaid order.
        /// </summary>
        [EnumMember]
        IncorrectOrderStatus = 186,

        /// <summary>
        /// Customer phone number was not specified.
        /// </summary>
        [EnumMember]
        CustomerPhoneNotSpecified = 187,

        /// <summary>
        /// Sent delivery date is too small.
        /// </summary>
        [EnumMember]
        TooSmallDeliveryDate = 190,

        /// <summary>
        /// Full order update detected inconsistent updates of multiple associated entities.
        /// </summary>
        [EnumMember]
        MayBeInconsistentUpdates = 195,

        /// <summary>
        /// Full order update detected inconsistent updates of multiple associated entities.
        /// </summary>
        [EnumMember]
        InconsistentUpdates = 196,

        /// <summary>
        /// Internal server error.
        /// </summary>
        [EnumMember]
        InternalServerError = 500,
    };
}
