// Stand-in for the Front API contract: the Front's operation service (queries and operations the plug-in calls).
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using IDiscountCard = Brarovo.Front.Api.Data.Orders.IDiscountCard;
using IPaymentItem = Brarovo.Front.Api.Data.Payments.IPaymentItem;
using ChequeAdditionalInfo = Brarovo.Front.Api.Data.Payments.ChequeAdditionalInfo;

namespace Brarovo.Front.Api
{
    public interface ICredentials
    {
    }

    public interface IOperationService
    {
        // Edit sessions and continuous operations
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);
        void ExecuteContinuousOperation(Action<IOperationService> operation);
        ICredentials GetDefaultCredentials();
        IUser GetUser(ICredentials credentials);

        // Front messages, menu and external operations
        void AddNotificationMessage(string message, string caption, TimeSpan? timeout = null);
        void AddWarningMessage(string message, string caption, TimeSpan? timeout = null);
        void AddErrorMessage(string message, string caption, TimeSpan? timeout = null);
        IDisposable AddButtonToPluginsMenu(string caption, Action<object> callback);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest request, string callerPluginName, int callerPluginModuleId, Guid callerTerminalId), TResponse> handler);
        IEnumerable<(int moduleId, string serviceName, string operationName)> GetExternalOperations();
        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request, ITerminal terminal);
        IEnumerable<string> GetAllExternalNotificationsNames();
        void InvokeExternalNotification(string notificationName, string value);

        // Organization and settings
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        IConception TryGetHostConception();
        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup);
        IReadOnlyList<ITerminal> GetTerminals();
        ITerminal TryGetTerminalById(Guid terminalId);
        string TryGetTerminalAddress(ITerminal terminal);
        IDeliverySettings GetHostDeliverySettings();
        ITransportSettings GetTransportSettings();
        byte[] GetOrganizationFingerprint();
        ITable GetTableById(Guid tableId);
        ITable TryGetTableById(Guid tableId);

        // Users
        IUser GetUserById(Guid userId);
        IUser TryGetUserById(Guid userId);
        IRole TryGetRoleById(Guid roleId);
        IReadOnlyList<IRole> GetUserRoles(IUser user);
        IRole GetStrictAccordanceToScheduleUserRole(IUser user);
        bool OpenPersonalSession(ICredentials credentials, IRole role, IUser user);
        bool ClosePersonalSession(ICredentials credentials, IUser user);
        IDeliveryTerminalWorkload CalculateDeliveryTerminalWorkload();

        // Assortment and stop list
        IProduct TryGetProductById(Guid productId);
        IProductSize TryGetProductSizeById(Guid productSizeId);
        IProductGroup TryGetProductGroupById(Guid productGroupId);
        IReadOnlyList<ITemplatedModifierParams> GetTemplatedModifiersParamsByProduct(IProduct product);
        IDictionary<ProductAndSize, (decimal amount, DateTime? date)> GetStopListProductsRemainingAmounts();
        void AddProductToStopList(IProduct product, IProductSize productSize, ICredentials credentials);
        void RemoveProductFromStopList(IProduct product, IProductSize productSize, ICredentials credentials);
        void SetStopListProductRemainingAmount(IProduct product, IProductSize productSize, decimal remainingAmount, ICredentials credentials);
        void ClearStopList(ICredentials credentials);

        // Reference data
        IReadOnlyList<IOrderType> GetOrderTypes();
        IOrderType TryGetOrderTypeById(Guid orderTypeId);
        IPaymentType TryGetPaymentTypeById(Guid paymentTypeId);
        IDiscountType GetDiscountTypeById(Guid discountTypeId);
        IDiscountType TryGetDiscountTypeById(Guid discountTypeId);
        IReadOnlyList<IDiscountCard> GetDiscountCards();
        IPriceCategory TryGetPriceCategoryById(Guid priceCategoryId);
        IMarketingSource TryGetMarketingSourceById(Guid marketingSourceId);
        IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
        IRemovalType TryGetRemovalTypeById(Guid removalTypeId);
        IReadOnlyList<IDeliveryCancelCause> GetDeliveryCancelCauses();
        IDeliveryCancelCause TryGetDeliveryCancelCauseById(Guid deliveryCancelCauseId);
        IReadOnlyList<IDonationType> GetDonationTypesCompatibleWith(IOrder order);
        ISelectiveDiscountItemSettings TryGetSelectiveDiscountItemSettings(IOrder order, IDiscountItem discountItem);

        // Addresses and clients
        IReadOnlyList<ICity> GetCities();
        IRegion GetRegionById(Guid regionId);
        IStreet GetStreetById(Guid streetId);
        IStreet TryGetStreetById(Guid streetId);
        IReadOnlyList<IStreet> SearchStreets(string searchText, SearchType searchType, StreetFields fields, IEnumerable<ICity> cities);
        IStreet CreateStreet(Guid id, string name, ICity city, ICredentials credentials);
        IClient GetClientById(Guid clientId);
        IClient TryGetClientById(Guid clientId);
        IReadOnlyList<IClient> SearchClients(string searchText, ICredentials credentials, SearchType searchType, ClientFields fields);

        // Orders
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeDeliveries);
        IDeliveryOrder GetDeliveryOrderById(Guid deliveryOrderId);
        IDeliveryOrder TryGetDeliveryOrderById(Guid deliveryOrderId);
        IReadOnlyList<IDeliveryOrder> GetRelatedDeliveryOrders(IDeliveryOrder deliveryOrder);
        ChangedEntities<IDeliveryOrder> GetChangedDeliveryOrders(int revisionFrom);
        IReserve GetReserveById(Guid reserveId);
        IReserve TryGetReserveById(Guid reserveId);
        IReserve TryGetReserveByExternalId(Guid externalId);
        Ride TryGetRideByDeliveryOrderId(Guid deliveryOrderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, ExternalDataItem value, IOrder order, ICredentials credentials);
        void AddClientToOrder(IOrder order, IClient client, ICredentials credentials);
        ISplitOrderCheckResult NeedToSplitOrderBeforePayment(IOrder order);
        void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> orderItems, ICredentials credentials);
        void PrintDeliveryBill(IDeliveryOrder deliveryOrder, ICredentials credentials);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> orderItems, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo);
        void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, object paymentData, object chequeAdditionalInfo);
        void UnprocessPayment(IOrder order, IPaymentItem paymentItem, ICredentials credentials, object paymentData, bool silent);
        void AddDonation(IOrder order, IDonationType donationType, IPaymentType paymentType, IPaymentItemAdditionalData additionalData,
            bool isProcessedExternally, decimal sum, ICredentials credentials, object paymentData);
        void DeleteDonation(IOrder order, IPaymentItem donation, ICredentials credentials);
        void CancelBill(IOrder order, ICredentials credentials);
        IOrder StornoOrder(IOrder order, ICredentials credentials);
        void DeleteOrder(IOrder order, ICredentials credentials);

        // Deliveries, rides and reserves
        void ChangeDeliveryComment(string comment, IDeliveryOrder deliveryOrder, ICredentials credentials);
        void ChangeDeliveryConfirmTime(DateTime? confirmTime, IDeliveryOrder deliveryOrder, ICredentials credentials);
        void ChangeDeliveryExpectedDeliverTime(DateTime expectedDeliverTime, IDeliveryOrder deliveryOrder, ICredentials credentials);
        void ChangeDeliveryOperator(IDeliveryOrder deliveryOrder, IUser deliveryOperator, ICredentials credentials);
        void ChangeDeliveryMoveIds(Guid? movedToDeliveryId, Guid? movedFromDeliveryId, Guid? movedToTerminalGroupId, Guid? movedFromTerminalGroupId,
            IDeliveryOrder deliveryOrder, ICredentials credentials);
        void PrepareDeliveryForSending(IDeliveryOrder deliveryOrder, ICredentials credentials, bool printBill);
        void SendDelivery(IDeliveryOrder deliveryOrder, ICredentials credentials);
        void CancelSend(IDeliveryOrder deliveryOrder, ICredentials credentials);
        void CancelNewDelivery(IDeliveryOrder deliveryOrder, IDeliveryCancelCause cancelCause, string comment, ICredentials credentials);
        void ChangeRideStatus(Guid rideId, RideStatus status, string details, ICredentials credentials);
        void ChangeRideExternalId(Guid rideId, string externalId);
        void ChangeRideExternalCourier(Guid rideId, string courierName, string courierPhone, string carInfo, ICredentials credentials);
        void CancelReserve(IReserve reserve, ReserveCancelReason cancelReason, ICredentials credentials);
    }
}
