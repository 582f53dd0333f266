// Stand-in for the Front API contract: edit sessions (changes collected, then submitted at once) and the entities they submit.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.JournalEvents;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors.Stubs;
using Gender = Brarovo.Front.Api.Data.Brd.Gender;
using IDiscountCard = Brarovo.Front.Api.Data.Orders.IDiscountCard;
using IPaymentItem = Brarovo.Front.Api.Data.Payments.IPaymentItem;
using ChequeAdditionalInfo = Brarovo.Front.Api.Data.Payments.ChequeAdditionalInfo;

namespace Brarovo.Front.Api.Editors
{
    public interface IEditSession
    {
        bool HasChanges { get; }

        // Orders, reserves and banquets
        INewOrderStub CreateOrder(IEnumerable<ITable> tables, object orderOptions, bool isTab, object waiter);
        INewDeliveryOrderStub CreateDeliveryOrder(Guid id, Guid deliveryId, object number, DateTime createTime, string phone, AddressDto address,
            DateTime? expectedDeliverTime, IOrderType orderType, IClientStub client, IUser createdBy, TimeSpan? deliveryDuration,
            object deliveryOperator, bool isCourierDelivery, bool hasIikoCardDiscounts, string phoneExtension);
        INewReserveStub CreateReserve(DateTime estimatedStartTime, string eventType, IClientStub client, IEnumerable<ITable> tables, Guid id);
        INewReserveStub CreateBanquet(DateTime estimatedStartTime, string eventType, IClientStub client, IOrderStub order, Guid id);
        void ChangeReserveComment(string comment, IReserveStub reserve);
        void ChangeReserveDuration(TimeSpan duration, IReserveStub reserve);
        void ChangeReserveReminder(bool shouldRemind, IReserveStub reserve);
        void ChangeReserveGuestsCount(int guestsCount, IReserveStub reserve);
        void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserveStub reserve);
        void ChangeReserveTables(IEnumerable<ITable> tables, IReserveStub reserve);
        void ChangeOrderTables(IOrderStub order, IEnumerable<ITable> tables);
        void SetOrderType(IOrderType orderType, IOrderStub order);
        void ChangeOrderOriginName(string originName, IOrderStub order);
        void ChangeOrderExternalNumber(string externalNumber, IOrderStub order);
        void ChangeOrderPricingTime(DateTime? pricingTime, IOrderStub order);
        void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrderStub order);
        INewOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
        void ChangePriceCategory(IPriceCategory priceCategory, IOrderStub order);
        void MarkOrderAsTab(string tabName, IOrderStub order);
        void AddOrderExternalData(string key, ExternalDataItem value, IOrderStub order);
        void DeleteOrderExternalData(string key, IOrderStub order);
        void SetChequeAdditionalInfo(ChequeAdditionalInfo chequeAdditionalInfo, IOrderStub order);
        void ChangeOrderIikoCard5Coupon(string coupon, IOrderStub order);
        void ChangeOrderAppliedIikoCard5ManualConditions(IEnumerable<Guid> manualConditionIds, IOrderStub order);
        void SetOrderHasFixedIikoCardDiscounts(bool hasFixedDiscounts, IOrderStub order);

        // Order items and combos
        INewOrderProductItemStub AddOrderProductItem(Guid positionId, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest,
            IProductSize productSize, OrderItemCourse course, decimal? price);
        INewOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize productSize, OrderItemCourse course);
        INewOrderCompoundItemComponentStub AddPrimaryComponent(Guid positionId, IProduct product, IOrderStub order, IOrderCompoundItemStub compound, decimal? price);
        INewOrderCompoundItemComponentStub AddSecondaryComponent(Guid positionId, IProduct product, IOrderStub order, IOrderCompoundItemStub compound, decimal? price);
        INewOrderModifierItemStub AddOrderModifierItem(Guid positionId, int amount, IProduct product, IProductGroup productGroup, IOrderStub order,
            IOrderProductItemStub parent, object modifierParams, decimal? price);
        INewOrderModifierItemStub AddOrderModifierItem(Guid positionId, int amount, IProduct product, IProductGroup productGroup, IOrderStub order,
            IOrderCompoundItemStub parent, object modifierParams, decimal? price);
        INewOrderModifierItemStub AddOrderModifierItem(Guid positionId, int amount, IProduct product, IProductGroup productGroup, IOrderStub order,
            IOrderCompoundItemComponentStub parent, object modifierParams, decimal? price);
        void AddOrderCombo(Guid id, string name, int amount, decimal price, Guid sourceId, Guid? programId,
            IReadOnlyDictionary<ComboGroupIdAndName, IOrderCookingItemStub> items, IOrderStub order, IOrderGuestItemStub guest, IProductSize productSize);
        void ChangeOrderItemComment(string comment, IOrderStub order, IOrderCookingItemStub item);
        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order);
        void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderProductItemStub parent, IOrderModifierItemStub modifier);
        void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderCompoundItemStub parent, IOrderModifierItemStub modifier);
        void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderCompoundItemComponentStub parent, IOrderModifierItemStub modifier);
        void ChangeComboAmount(int amount, IOrderCombo combo, IOrderStub order);
        INewOrderCookingItemStub SplitOrderCookingItem(decimal amount, IOrderStub order, IOrderCookingItemStub item);
        void DeleteOrderItem(IOrderStub order, IOrderRootItem item);
        void DeleteOrderCombo(IOrderCombo combo, IOrderStub order);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrderStub order, IEnumerable<IOrderRootItem> items);
        void AddDeliveryAutoAddition(IDeliveryOrderStub deliveryOrder);

        // Discounts
        void AddDiscount(IDiscountType discountType, IOrderStub order);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order);
        void AddDiscountByCardNumber(string cardNumber, IOrderStub order, IDiscountCard discountCard);
        void AddCardLoyaltyDiscounts(IEnumerable<CardLoyaltyDiscount> discounts, IOrderStub order);
        void ChangeSelectiveDiscount(IOrderStub order, IDiscountType discountType, IEnumerable<IOrderProductItemStub> products,
            IEnumerable<IOrderModifierItemStub> modifiers, IEnumerable<IOrderCompoundItemComponentStub> compoundComponents);
        void ChangeSelectiveDiscount(IEnumerable<(Guid positionId, decimal sum)> positionSums, IOrderStub order, IDiscountType discountType);
        void DeleteDiscount(IDiscountItem discount, IOrderStub order);

        // Payments
        INewPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessedExternally, IPaymentItemAdditionalData additionalData, object paymentData,
            IPaymentType paymentType, IOrderStub order, object cashier, object terminal);
        INewPaymentItemStub AddExternalFiscalizedPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrderStub order,
            object cashier, object terminal);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrderStub order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order);

        // Deliveries
        void ChangeDeliveryComment(string comment, IDeliveryOrderStub deliveryOrder);
        void ChangeDeliveryAddress(AddressDto address, IDeliveryOrderStub deliveryOrder);
        void ChangeDeliveryLocation(double? latitude, double? longitude, IDeliveryOrderStub deliveryOrder);
        void ChangeDeliveryZone(string zone, IDeliveryOrderStub deliveryOrder);
        void ChangeDeliveryFixedRestrictions(bool fixedRestrictions, IDeliveryOrderStub deliveryOrder);
        void ChangeDeliveryConfirmTime(DateTime? confirmTime, IDeliveryOrderStub deliveryOrder);
        void ChangeDeliveryMarketingSource(IDeliveryOrderStub deliveryOrder, IMarketingSource marketingSource);
        void ChangeDeliveryClientName(string clientName, IDeliveryOrderStub deliveryOrder);
        void ChangeDeliverySplitBetweenPersons(bool splitBetweenPersons, IDeliveryOrderStub deliveryOrder);
        void ChangeDeliveryCourier(bool isCourierDelivery, IDeliveryOrderStub deliveryOrder, IUser courier);
        void ChangeDeliveryExternalCourierService(Guid serviceId, string serviceName, IDeliveryOrderStub deliveryOrder);
        void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub deliveryOrder);
        void ChangeDeliveryProblemComment(string problem, IDeliveryOrderStub deliveryOrder);
        void ChangeDeliveryActualDeliverTime(DateTime? actualDeliverTime, IDeliveryOrderStub deliveryOrder);
        void SetDeliveryDelivered(IDeliveryOrderStub deliveryOrder);
        void SetDeliveryUndelivered(IDeliveryOrderStub deliveryOrder);
        void SetDeliveryCloseTime(DateTime? closeTime, IDeliveryOrderStub deliveryOrder);

        // Clients
        INewClientStub CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, object cardNumber, DateTime? dateCreated);
        void ChangeClientName(string name, IClientStub client);
        void ChangeClientSurname(string surname, IClientStub client);
        void ChangeClientComment(string comment, IClientStub client);
        void ChangeClientEmails(IEnumerable<EmailDto> emails, IClientStub client);
        void ChangeClientPhones(IEnumerable<PhoneDto> phones, IClientStub client);
        void ChangeClientAddresses(IEnumerable<AddressDto> addresses, int? mainAddressIndex, IClientStub client);
        void ChangeClientMainAddressIndex(int mainAddressIndex, IClientStub client);
        void ChangeClientBirthDate(DateTime? birthDate, IClientStub client);
        void ChangeClientGender(Gender gender, IClientStub client);
        void ChangeClientReceivesOrderStatusNotifications(bool receivesOrderStatusNotifications, IClientStub client);

        // Journal events
        INewJournalEventStub CreateJournalEvent(string name, Severity severity, string text, DateTime time);
        void SetJournalEventAttribute(string name, string value, INewJournalEventStub journalEvent);
    }

    public interface ISubmittedEntities
    {
        IOrder Get(INewOrderStub stub);
        IDeliveryOrder Get(INewDeliveryOrderStub stub);
        IReserve Get(INewReserveStub stub);
        IOrderCookingItem Get(INewOrderCookingItemStub stub);
        IPaymentItem Get(INewPaymentItemStub stub);
    }
}
