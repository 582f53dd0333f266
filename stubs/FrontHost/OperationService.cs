// Stand-in for the Front's operation service: queries and operations over the in-memory restaurant, orders and registrations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api;
using FrontHost.Entities;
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
using Brarovo.Front.Api.Exceptions;
using Newtonsoft.Json;
using IDiscountCard = Brarovo.Front.Api.Data.Orders.IDiscountCard;
using IPaymentItem = Brarovo.Front.Api.Data.Payments.IPaymentItem;
using ChequeAdditionalInfo = Brarovo.Front.Api.Data.Payments.ChequeAdditionalInfo;

namespace FrontHost
{
    internal sealed class Credentials : ICredentials
    {
        public Credentials(User user) => User = user ?? throw new ArgumentNullException(nameof(user));
        public User User { get; }
    }

    internal sealed class CourierWorkload : ICourierWorkload { public IUser Courier { get; set; } }
    internal sealed class TerminalWorkload : IDeliveryTerminalWorkload { public IReadOnlyList<ICourierWorkload> CourierWorkload { get; set; } }
    internal sealed class SplitCheck : ISplitOrderCheckResult { public CheckSplitRequiredResult CheckSplitRequiredResult { get; set; } }

    internal sealed class SelectiveSettings : ISelectiveDiscountItemSettings
    {
        public IReadOnlyList<IOrderProductItem> Products { get; set; }
        public IReadOnlyList<IOrderModifierItem> Modifiers { get; set; }
        public IReadOnlyList<IOrderCompoundItemComponent> CompoundItemComponents { get; set; }
    }

    public sealed class FrontMessage
    {
        public string Kind { get; set; }
        public string Caption { get; set; }
        public string Text { get; set; }
        public override string ToString() => $"{Kind} '{Caption}': {Text}";
    }

    internal sealed partial class OperationService : IOperationService
    {
        internal static readonly object Sync = new object();
        internal readonly RestaurantData Data;
        internal readonly NotificationService Notifications = new NotificationService();
        internal readonly Dictionary<Guid, Order> Orders = new Dictionary<Guid, Order>();
        internal readonly Dictionary<Guid, Client> Clients = new Dictionary<Guid, Client>();
        internal readonly Dictionary<Guid, Reserve> Reserves = new Dictionary<Guid, Reserve>();
        internal readonly List<JournalEvent> Journal = new List<JournalEvent>();
        internal readonly List<FrontMessage> Messages = new List<FrontMessage>();
        internal readonly List<(string caption, Action<object> callback)> Buttons = new List<(string, Action<object>)>();
        internal readonly Dictionary<string, List<Action<string>>> ExternalNotifications = new Dictionary<string, List<Action<string>>>();
        private readonly Dictionary<Guid, Ride> ridesByOrderId = new Dictionary<Guid, Ride>();
        private readonly Dictionary<ProductAndSize, (decimal amount, DateTime? date)> stopList = new Dictionary<ProductAndSize, (decimal, DateTime?)>();
        private readonly Dictionary<(string service, string operation), (int moduleId, Delegate handler)> externalOperations = new Dictionary<(string, string), (int, Delegate)>();
        private readonly Dictionary<Guid, Guid> sessionRoles = new Dictionary<Guid, Guid>();
        private readonly object continuousSync = new object();
        private readonly ILog log;
        private int revision;
        private int lastOrderNumber;
        internal int CurrentModuleId;

        public OperationService(RestaurantData data, ILog log)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        private static T Required<T>(T entity, Guid id) where T : class => entity ?? throw new EntityNotFoundException(id, typeof(T));
        private static T Find<T>(IEnumerable<T> entities, Guid id) where T : class, IEntity => RestaurantData.Find(entities, id);
        private static NotSupportedException NotSimulated(string member) => new NotSupportedException($"FrontHost: {member} is not simulated yet");
        private IReadOnlyList<T> Locked<T>(Func<IEnumerable<T>> query) { lock (Sync) return query().ToArray(); }

        // Every change goes through an edit session; SubmitChanges applies it at once, stamps revisions and raises the notifications.
        private void Change(IOrder order, Action<Order> change)
        {
            var session = new EditSession(this);
            session.OnOrder(order, change);
            SubmitChanges(session, null);
        }

        private void ChangeDelivery(IDeliveryOrder order, Action<DeliveryOrder> change) => Change(order, o => change(o as DeliveryOrder ?? throw new ArgumentException($"Order {o.Id} is not a delivery.")));

        internal int NextOrderNumber() => ++lastOrderNumber;

        #region Edit sessions and continuous operations

        public IEditSession CreateEditSession() => new EditSession(this);

        public ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            var session = editSession as EditSession ?? throw new ArgumentException("The edit session was not created by this Front.", nameof(editSession));
            var events = new List<Action>();
            lock (Sync)
            {
                session.Apply();
                revision++;
                foreach (var entity in session.Touched)
                {
                    switch (entity)
                    {
                        case Order order:
                            order.Revision = revision;
                            order.Recalculate();
                            Orders[order.Id] = order;
                            var deleted = order.Status == OrderStatus.Deleted;
                            if (order is DeliveryOrder delivery)
                                events.Add(() => Notifications.DeliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder>(delivery, deleted ? EntityEventType.Removed : EntityEventType.Updated)));
                            events.Add(() => Notifications.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, deleted ? EntityEventType.Deleted : EntityEventType.Updated)));
                            SyncKitchenOrder(order, events);
                            break;
                        case Reserve reserve:
                            reserve.Revision = revision;
                            Reserves[reserve.Id] = reserve;
                            events.Add(() => Notifications.ReserveChanged.OnNext(new EntityChangedEventArgs<IReserve>(reserve, EntityEventType.Updated)));
                            break;
                        case Client client:
                            client.Revision = revision;
                            Clients[client.Id] = client;
                            break;
                    }
                }
                foreach (var journalEvent in session.JournalEvents)
                {
                    Journal.Add(journalEvent);
                    log.Info($"Journal event {journalEvent.Name} ({journalEvent.Severity}): {journalEvent.Text} " +
                             string.Join(", ", journalEvent.Attributes.Select(a => $"{a.Key}={a.Value}")));
                }
            }
            events.ForEach(raise => raise());
            return session;
        }

        public void ExecuteContinuousOperation(Action<IOperationService> operation)
        {
            if (operation == null)
                throw new ArgumentNullException(nameof(operation));
            lock (continuousSync)
                operation(this);
        }

        public ICredentials GetDefaultCredentials()
        {
            var user = Find(Data.Users, Data.DefaultUserId) ?? throw new AuthenticationException($"Default user {Data.DefaultUserId} is not found.");
            return new Credentials(user);
        }

        public IUser GetUser(ICredentials credentials) => (credentials as Credentials ?? throw new ArgumentException("Unknown credentials.", nameof(credentials))).User;

        #endregion

        #region Front messages, menu and external operations

        private void AddMessage(string kind, string message, string caption)
        {
            lock (Sync)
                Messages.Add(new FrontMessage { Kind = kind, Caption = caption, Text = message });
            log.Info($"Front {kind.ToLowerInvariant()} message '{caption}': {message}");
        }

        public void AddNotificationMessage(string message, string caption, TimeSpan? timeout = null) => AddMessage("Notification", message, caption);
        public void AddWarningMessage(string message, string caption, TimeSpan? timeout = null) => AddMessage("Warning", message, caption);
        public void AddErrorMessage(string message, string caption, TimeSpan? timeout = null) => AddMessage("Error", message, caption);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<object> callback)
        {
            var button = (caption ?? throw new ArgumentNullException(nameof(caption)), callback ?? throw new ArgumentNullException(nameof(callback)));
            lock (Sync)
                Buttons.Add(button);
            return new Disposable(() => { lock (Sync) Buttons.Remove(button); });
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName,
            Func<(TRequest request, string callerPluginName, int callerPluginModuleId, Guid callerTerminalId), TResponse> handler)
        {
            var key = (serviceName ?? throw new ArgumentNullException(nameof(serviceName)), operationName ?? throw new ArgumentNullException(nameof(operationName)));
            lock (Sync)
            {
                if (externalOperations.ContainsKey(key))
                    throw new InvalidOperationException($"External operation {serviceName}/{operationName} is already registered.");
                externalOperations[key] = (CurrentModuleId, handler ?? throw new ArgumentNullException(nameof(handler)));
            }
            log.Info($"External operation {serviceName}/{operationName} registered by module {CurrentModuleId}.");
            return new Disposable(() => { lock (Sync) externalOperations.Remove(key); });
        }

        public IEnumerable<(int moduleId, string serviceName, string operationName)> GetExternalOperations() =>
            Locked(() => externalOperations.Select(o => (o.Value.moduleId, o.Key.service, o.Key.operation)));

        // Plug-ins live in other processes in the Front, so a request or response of another type goes over as JSON.
        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request, ITerminal terminal) =>
            CallExternalOperation<TRequest, TResponse>(moduleId, serviceName, operationName, request, terminal, "FrontHost", 0);

        internal TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request, ITerminal terminal, string callerName, int callerModuleId)
        {
            (int moduleId, Delegate handler) registration;
            lock (Sync)
                if (!externalOperations.TryGetValue((serviceName, operationName), out registration))
                    throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.OperationNotFound, $"External operation {serviceName}/{operationName} is not registered.");
            if (registration.moduleId != moduleId)
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.ModuleNotFound, $"Module {moduleId} has no operation {serviceName}/{operationName}.");
            var argumentType = registration.handler.GetType().GetGenericArguments()[0];
            var requestType = argumentType.GetGenericArguments()[0];
            var typedRequest = request is object r && requestType.IsInstanceOfType(r) ? r : JsonConvert.DeserializeObject(JsonConvert.SerializeObject(request), requestType);
            var argument = Activator.CreateInstance(argumentType, typedRequest, callerName, callerModuleId, terminal?.Id ?? Data.Terminals[0].Id);
            object response;
            try
            {
                response = registration.handler.DynamicInvoke(argument);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.Other, e.InnerException?.Message ?? e.Message);
            }
            return response is TResponse typed ? typed : JsonConvert.DeserializeObject<TResponse>(JsonConvert.SerializeObject(response));
        }

        public IEnumerable<string> GetAllExternalNotificationsNames() => Locked(() => ExternalNotifications.Where(n => n.Value.Count > 0).Select(n => n.Key));

        public void InvokeExternalNotification(string notificationName, string value)
        {
            var handlers = Locked(() => ExternalNotifications.TryGetValue(notificationName, out var list) ? list : Enumerable.Empty<Action<string>>());
            log.Info($"External notification {notificationName}={value} to {handlers.Count} subscriber(s).");
            foreach (var handler in handlers)
                handler(value);
        }

        #endregion

        #region Organization and settings

        public IRestaurant GetHostRestaurant() => Data.Restaurant;
        public ITerminalsGroup GetHostTerminalsGroup() => Data.TerminalGroup;
        public IConception TryGetHostConception() => Data.Conception;
        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup) =>
            (terminalsGroup ?? throw new ArgumentNullException(nameof(terminalsGroup))).Id == Data.TerminalGroup.Id ? Data.Sections : new List<Section>();
        public IReadOnlyList<ITerminal> GetTerminals() => Data.Terminals;
        public ITerminal TryGetTerminalById(Guid terminalId) => Find(Data.Terminals, terminalId);
        public string TryGetTerminalAddress(ITerminal terminal) => Find(Data.Terminals, (terminal ?? throw new ArgumentNullException(nameof(terminal))).Id)?.Address;
        public IDeliverySettings GetHostDeliverySettings() => Data.DeliverySettings;
        public ITransportSettings GetTransportSettings() => Data.TransportSettings;

        public byte[] GetOrganizationFingerprint()
        {
            var hex = Data.Fingerprint ?? string.Empty;
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        public ITable GetTableById(Guid tableId) => Required(TryGetTableById(tableId), tableId);
        public ITable TryGetTableById(Guid tableId) => Data.Sections.SelectMany(s => s.Tables).FirstOrDefault(t => t.Id == tableId);

        #endregion

        #region Users

        public IUser GetUserById(Guid userId) => Required(TryGetUserById(userId), userId);
        public IUser TryGetUserById(Guid userId) => Find(Data.Users, userId);
        public IRole TryGetRoleById(Guid roleId) => Find(Data.Roles, roleId);

        public IReadOnlyList<IRole> GetUserRoles(IUser user) =>
            Data.Roles.Where(r => ((User)GetUserById((user ?? throw new ArgumentNullException(nameof(user))).Id)).RoleIds.Contains(r.Id)).ToArray();

        public IRole GetStrictAccordanceToScheduleUserRole(IUser user)
        {
            var found = (User)GetUserById((user ?? throw new ArgumentNullException(nameof(user))).Id);
            lock (Sync)
                return Find(Data.Roles, sessionRoles.TryGetValue(found.Id, out var roleId) ? roleId : found.ScheduleRoleId ?? Guid.Empty);
        }

        public bool OpenPersonalSession(ICredentials credentials, IRole role, IUser user) => SetSession((User)GetUserById(user.Id), true, role);
        public bool ClosePersonalSession(ICredentials credentials, IUser user) => SetSession((User)GetUserById(user.Id), false, null);

        private bool SetSession(User user, bool open, IRole role)
        {
            lock (Sync)
            {
                if (user.IsSessionOpen == open)
                    return false;
                if (open && role != null && !user.RoleIds.Contains(role.Id))
                    throw new ArgumentException($"User {user.Name} has no role {role.Name}.");
                user.IsSessionOpen = open;
                if (open && role != null)
                    sessionRoles[user.Id] = role.Id;
                else
                    sessionRoles.Remove(user.Id);
            }
            log.Info($"Personal session of {user.Name} {(open ? "opened" : "closed")}.");
            Notifications.UserChanged.OnNext(new EntityChangedEventArgs<IUser>(user, EntityEventType.Updated));
            return true;
        }

        public IDeliveryTerminalWorkload CalculateDeliveryTerminalWorkload() => new TerminalWorkload
        {
            CourierWorkload = Data.Users.Where(u => u.RoleIds.Any(id => Find(Data.Roles, id)?.Courier == true)).Select(u => new CourierWorkload { Courier = u }).ToArray()
        };

        #endregion

        #region Assortment and stop list

        public IProduct TryGetProductById(Guid productId) => Find(Data.Products, productId);
        public IProductSize TryGetProductSizeById(Guid productSizeId) => Find(Data.ProductSizes, productSizeId);
        public IProductGroup TryGetProductGroupById(Guid productGroupId) => Find(Data.ProductGroups, productGroupId);
        public IReadOnlyList<ITemplatedModifierParams> GetTemplatedModifiersParamsByProduct(IProduct product) =>
            (product ?? throw new ArgumentNullException(nameof(product))).GetTemplatedModifiersParams();

        public IDictionary<ProductAndSize, (decimal amount, DateTime? date)> GetStopListProductsRemainingAmounts()
        {
            lock (Sync)
                return new Dictionary<ProductAndSize, (decimal, DateTime?)>(stopList);
        }

        private void ChangeStopList(string what, Action<Dictionary<ProductAndSize, (decimal amount, DateTime? date)>> change)
        {
            lock (Sync)
                change(stopList);
            log.Info($"Stop list: {what}.");
            Notifications.StopListProductsRemainingAmountsChanged.OnNext(EventArgs.Empty);
        }

        public void AddProductToStopList(IProduct product, IProductSize productSize, ICredentials credentials) =>
            ChangeStopList($"{product.Name} added", s => s[new ProductAndSize(product, productSize)] = (0m, DateTime.Now));
        public void RemoveProductFromStopList(IProduct product, IProductSize productSize, ICredentials credentials) =>
            ChangeStopList($"{product.Name} removed", s => s.Remove(new ProductAndSize(product, productSize)));
        public void SetStopListProductRemainingAmount(IProduct product, IProductSize productSize, decimal remainingAmount, ICredentials credentials) =>
            ChangeStopList($"{product.Name} remaining {remainingAmount}", s => s[new ProductAndSize(product, productSize)] = (remainingAmount, DateTime.Now));
        public void ClearStopList(ICredentials credentials) => ChangeStopList("cleared", s => s.Clear());

        #endregion

        #region Reference data

        public IReadOnlyList<IOrderType> GetOrderTypes() => Data.OrderTypes;
        public IOrderType TryGetOrderTypeById(Guid orderTypeId) => Find(Data.OrderTypes, orderTypeId);
        public IPaymentType TryGetPaymentTypeById(Guid paymentTypeId) => Find(Data.PaymentTypes, paymentTypeId);
        public IDiscountType GetDiscountTypeById(Guid discountTypeId) => Required(TryGetDiscountTypeById(discountTypeId), discountTypeId);
        public IDiscountType TryGetDiscountTypeById(Guid discountTypeId) => Find(Data.DiscountTypes, discountTypeId);
        public IReadOnlyList<IDiscountCard> GetDiscountCards() => Data.DiscountCards;
        public IPriceCategory TryGetPriceCategoryById(Guid priceCategoryId) => Find(Data.PriceCategories, priceCategoryId);
        public IMarketingSource TryGetMarketingSourceById(Guid marketingSourceId) => Find(Data.MarketingSources, marketingSourceId);
        public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => Data.RemovalTypes;
        public IRemovalType TryGetRemovalTypeById(Guid removalTypeId) => Find(Data.RemovalTypes, removalTypeId);
        public IReadOnlyList<IDeliveryCancelCause> GetDeliveryCancelCauses() => Data.DeliveryCancelCauses;
        public IDeliveryCancelCause TryGetDeliveryCancelCauseById(Guid deliveryCancelCauseId) => Find(Data.DeliveryCancelCauses, deliveryCancelCauseId);
        public IReadOnlyList<IDonationType> GetDonationTypesCompatibleWith(IOrder order) => Data.DonationTypes;

        public ISelectiveDiscountItemSettings TryGetSelectiveDiscountItemSettings(IOrder order, IDiscountItem discountItem)
        {
            var discount = discountItem as DiscountItem;
            if (discount == null || !discount.IsSelectivelyApplied)
                return null;
            lock (Sync)
            {
                var ids = new HashSet<Guid>(discount.Positions ?? (IEnumerable<Guid>)discount.PositionSums.Keys);
                var items = ((Order)GetOrderById(order.Id)).ItemList.Where(i => !i.Deleted).ToList();
                var products = items.OfType<ProductItem>().ToList();
                var components = items.OfType<CompoundItem>().SelectMany(c => new[] { c.PrimaryComponent, c.SecondaryComponent }).Where(c => c != null).ToList();
                var modifiers = products.SelectMany(p => p.Modifiers).Concat(components.SelectMany(c => c.Modifiers))
                    .Concat(items.OfType<CompoundItem>().SelectMany(c => c.CommonModifiers));
                return new SelectiveSettings
                {
                    Products = products.Where(p => ids.Contains(p.Id)).ToArray(),
                    Modifiers = modifiers.Where(m => ids.Contains(m.Id)).ToArray(),
                    CompoundItemComponents = components.Where(c => ids.Contains(c.Id)).ToArray()
                };
            }
        }

        #endregion

        #region Addresses and clients

        public IReadOnlyList<ICity> GetCities() => Data.Cities;
        public IRegion GetRegionById(Guid regionId) => Required(Find(Data.Regions, regionId), regionId);
        public IStreet GetStreetById(Guid streetId) => Required(TryGetStreetById(streetId), streetId);
        public IStreet TryGetStreetById(Guid streetId) { lock (Sync) return Find(Data.Streets, streetId); }

        public IReadOnlyList<IStreet> SearchStreets(string searchText, SearchType searchType, StreetFields fields, IEnumerable<ICity> cities)
        {
            var cityIds = cities?.Select(c => c.Id).ToList();
            bool Matches(string value) => value != null && (searchType == SearchType.Exact
                ? string.Equals(value, searchText, StringComparison.OrdinalIgnoreCase)
                : value.IndexOf(searchText ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0);
            return Locked(() => Data.Streets.Where(s => (cityIds == null || cityIds.Contains(s.CityId)) &&
                (fields.HasFlag(StreetFields.Name) && Matches(s.Name) || fields.HasFlag(StreetFields.ExternalId) && Matches(s.ExternalId))));
        }

        public IStreet CreateStreet(Guid id, string name, ICity city, ICredentials credentials)
        {
            var street = new Street { Id = id, Name = name ?? throw new ArgumentNullException(nameof(name)), CityId = city.Id, City = Required(Find(Data.Cities, city.Id), city.Id) };
            lock (Sync)
            {
                if (Find(Data.Streets, id) != null)
                    throw new CannotCreateEntityException($"Street {id} already exists.");
                Data.Streets.Add(street);
            }
            log.Info($"Street {name} created in {city.Name}.");
            return street;
        }

        public IClient GetClientById(Guid clientId) => Required(TryGetClientById(clientId), clientId);
        public IClient TryGetClientById(Guid clientId) { lock (Sync) return Clients.TryGetValue(clientId, out var client) ? client : null; }

        public IReadOnlyList<IClient> SearchClients(string searchText, ICredentials credentials, SearchType searchType, ClientFields fields)
        {
            var words = (searchText ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool Matches(string phone) => words.Any(w => searchType == SearchType.Exact ? phone == w : phone.Contains(w) || w.Contains(phone));
            return Locked(() => Clients.Values.Where(c => fields.HasFlag(ClientFields.Phones) && c.PhoneList.Any(p => p.Value != null && Matches(p.Value))));
        }

        #endregion

        #region Orders

        public IOrder GetOrderById(Guid orderId) => Required(TryGetOrderById(orderId), orderId);
        public IOrder TryGetOrderById(Guid orderId) { lock (Sync) return Orders.TryGetValue(orderId, out var order) ? order : null; }
        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeDeliveries) =>
            Locked(() => Orders.Values.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeDeliveries || !(o is DeliveryOrder))));
        public IDeliveryOrder GetDeliveryOrderById(Guid deliveryOrderId) => Required(TryGetDeliveryOrderById(deliveryOrderId), deliveryOrderId);
        public IDeliveryOrder TryGetDeliveryOrderById(Guid deliveryOrderId) => TryGetOrderById(deliveryOrderId) as IDeliveryOrder;

        // The orders of one delivery share its DeliveryId.
        public IReadOnlyList<IDeliveryOrder> GetRelatedDeliveryOrders(IDeliveryOrder deliveryOrder)
        {
            var deliveryId = GetDeliveryOrderById(deliveryOrder.Id).DeliveryId;
            return Locked(() => Orders.Values.OfType<DeliveryOrder>().Where(o => o.DeliveryId == deliveryId && o.Status != OrderStatus.Deleted));
        }

        public ChangedEntities<IDeliveryOrder> GetChangedDeliveryOrders(int revisionFrom)
        {
            lock (Sync)
            {
                var changed = Orders.Values.OfType<DeliveryOrder>().Where(o => o.Revision > revisionFrom).OrderBy(o => o.Revision)
                    .Select(o => new ChangedEntity<IDeliveryOrder>(o.Id, o, o.Revision)).ToList();
                return new ChangedEntities<IDeliveryOrder>(changed, changed.Select(c => c.Revision).DefaultIfEmpty(revisionFrom).Max());
            }
        }

        public IReserve GetReserveById(Guid reserveId) => Required(TryGetReserveById(reserveId), reserveId);
        public IReserve TryGetReserveById(Guid reserveId) { lock (Sync) return Reserves.TryGetValue(reserveId, out var reserve) ? reserve : null; }
        public IReserve TryGetReserveByExternalId(Guid externalId) { lock (Sync) return Reserves.Values.FirstOrDefault(r => r.ExternalId == externalId); }
        public Ride TryGetRideByDeliveryOrderId(Guid deliveryOrderId) { lock (Sync) return ridesByOrderId.TryGetValue(deliveryOrderId, out var ride) ? ride : null; }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (Sync)
                return ((Order)GetOrderById(order.Id)).ExternalData.TryGetValue(key, out var value) ? value.Value : null;
        }

        public void AddOrderExternalData(string key, ExternalDataItem value, IOrder order, ICredentials credentials) => Change(order, o => o.ExternalData[key] = value);

        public void AddClientToOrder(IOrder order, IClient client, ICredentials credentials)
        {
            GetClientById(client.Id);
            Change(order, o => { if (!o.CustomerIdList.Contains(client.Id)) o.CustomerIdList.Add(client.Id); });
        }

        // The stand-in has one cash register, so an order never needs splitting between registers.
        public ISplitOrderCheckResult NeedToSplitOrderBeforePayment(IOrder order) => new SplitCheck { CheckSplitRequiredResult = CheckSplitRequiredResult.CheckSplitNotRequired };

        public void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> orderItems, ICredentials credentials)
        {
            var ids = orderItems.Select(i => i.Id).ToList();
            Change(order, o =>
            {
                foreach (var item in o.ItemList.Where(i => ids.Contains(i.Id) && i.PrintTime == null))
                {
                    item.PrintTime = DateTime.Now;
                    item.Status = OrderItemStatus.PrintedNotCooking;
                }
            });
            Print("Kitchen ticket", order.Id, i => ids.Contains(i.Id));
        }

        public void PrintDeliveryBill(IDeliveryOrder deliveryOrder, ICredentials credentials)
        {
            ChangeDelivery(deliveryOrder, o =>
            {
                if (o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted || o.DeliveryStatus == DeliveryStatus.Cancelled)
                    throw new InvalidOperationException($"Delivery {o.Number} is {o.Status}, {o.DeliveryStatus}: no bill can be printed.");
                o.Status = OrderStatus.Bill;
                o.BillTime = o.BillTime ?? DateTime.Now;
            });
            Print("Bill", deliveryOrder.Id, i => true);
        }

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> orderItems, ICredentials credentials)
        {
            var session = new EditSession(this);
            session.DeletePrintedOrderItems(comment, writeoffOptions, order, orderItems);
            SubmitChanges(session, credentials);
        }

        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo) => Change(order, o =>
        {
            if (o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted)
                throw new InvalidOperationException($"Order {o.Number} is {o.Status}.");
            var paid = o.PaymentList.Sum(p => p.Sum);
            if (paid < o.ResultSum)
                throw new InvalidOperationException($"Order {o.Number}: payments {paid} do not cover {o.ResultSum}.");
            o.PaymentList.ForEach(p => { p.Status = PaymentStatus.Processed; p.IsPreliminary = false; });
            o.Status = OrderStatus.Closed;
            o.CloseTime = DateTime.Now;
            o.BillTime = o.BillTime ?? o.CloseTime;
            if (o is DeliveryOrder d && d.DeliveryStatus == DeliveryStatus.Delivered)
                d.DeliveryStatus = DeliveryStatus.Closed;
        });

        public void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, object paymentData, object chequeAdditionalInfo) =>
            Change(order, o => { var p = FindPayment(o, paymentItem); p.Status = PaymentStatus.Processed; p.IsPrepay = true; p.IsPreliminary = false; });

        public void UnprocessPayment(IOrder order, IPaymentItem paymentItem, ICredentials credentials, object paymentData, bool silent) =>
            Change(order, o => { var p = FindPayment(o, paymentItem); p.Status = PaymentStatus.New; p.IsPreliminary = true; });

        private static PaymentItem FindPayment(Order order, IPaymentItem paymentItem) =>
            order.PaymentList.Concat(order.DonationList).FirstOrDefault(p => p.Id == paymentItem.Id) ?? throw new EntityNotFoundException(paymentItem.Id, typeof(IPaymentItem));

        public void AddDonation(IOrder order, IDonationType donationType, IPaymentType paymentType, IPaymentItemAdditionalData additionalData,
            bool isProcessedExternally, decimal sum, ICredentials credentials, object paymentData) =>
            Change(order, o => o.DonationList.Add(new PaymentItem { Id = Guid.NewGuid(), Type = paymentType, Sum = sum, DonationType = donationType, AdditionalData = additionalData,
                IsExternal = true, IsProcessedExternally = isProcessedExternally, Status = PaymentStatus.Processed }));

        public void DeleteDonation(IOrder order, IPaymentItem donation, ICredentials credentials) => Change(order, o => o.DonationList.Remove(FindPayment(o, donation)));

        public void CancelBill(IOrder order, ICredentials credentials) => Change(order, o =>
        {
            if (o.Status != OrderStatus.Bill)
                throw new InvalidOperationException($"Order {o.Number} has no bill.");
            o.Status = OrderStatus.New;
            o.BillTime = null;
        });

        // Storno reverses a closed order: a copy with a new id takes its place with the bill printed and the payments back to be processed.
        public IOrder StornoOrder(IOrder order, ICredentials credentials)
        {
            var source = (Order)GetOrderById(order.Id);
            var copy = source is DeliveryOrder delivery ? StornoCopy(delivery) : new Order();
            copy.Id = Guid.NewGuid(); copy.StornedOrderId = source.Id; copy.Status = OrderStatus.Bill;
            var session = new EditSession(this);
            session.OnOrder(copy, o =>
            {
                if (source.Status != OrderStatus.Closed)
                    throw new InvalidOperationException($"Order {source.Number} is not closed.");
                o.Number = source.Number; o.OrderType = source.OrderType; o.OriginName = source.OriginName; o.TabName = source.TabName; o.OpenTime = source.OpenTime;
                o.BillTime = source.BillTime; o.EstimatedGuestsCount = source.EstimatedGuestsCount; o.Waiter = source.Waiter; o.PriceCategory = source.PriceCategory; o.ExternalNumber = source.ExternalNumber;
                o.CustomerIdList.AddRange(source.CustomerIdList);
                o.TableList.AddRange(source.TableList);
                o.GuestList.AddRange(source.GuestList);
                o.ItemList.AddRange(source.ItemList.Where(i => !i.Deleted).Select(i => i.CopyWithAmount(i.Amount)));
                o.PaymentList.AddRange(source.PaymentList.Select(p => new PaymentItem { Id = Guid.NewGuid(), Type = p.Type, Sum = p.Sum, AdditionalData = p.AdditionalData, IsExternal = p.IsExternal,
                    IsProcessedExternally = p.IsProcessedExternally, IsFiscalizedExternally = p.IsFiscalizedExternally, IsPrepay = p.IsPrepay, IsPreliminary = true, Status = PaymentStatus.New }));
                o.DiscountList.AddRange(source.DiscountList);
                foreach (var data in source.ExternalData)
                    o.ExternalData[data.Key] = data.Value;
            });
            SubmitChanges(session, credentials);
            return copy;
        }

        public void DeleteOrder(IOrder order, ICredentials credentials) => Change(order, o => { o.Status = OrderStatus.Deleted; if (o is DeliveryOrder d) d.DeliveryStatus = DeliveryStatus.Deleted; });

        #endregion

        #region Deliveries, rides and reserves

        public void ChangeDeliveryComment(string comment, IDeliveryOrder deliveryOrder, ICredentials credentials) => ChangeDelivery(deliveryOrder, o => o.Comment = comment);
        public void ChangeDeliveryConfirmTime(DateTime? confirmTime, IDeliveryOrder deliveryOrder, ICredentials credentials) => ChangeDelivery(deliveryOrder, o => EditSession.Confirm(o, confirmTime));
        public void ChangeDeliveryExpectedDeliverTime(DateTime expectedDeliverTime, IDeliveryOrder deliveryOrder, ICredentials credentials) =>
            ChangeDelivery(deliveryOrder, o => { o.ExpectedDeliverTime = expectedDeliverTime; o.IsAsap = false; });
        public void ChangeDeliveryOperator(IDeliveryOrder deliveryOrder, IUser deliveryOperator, ICredentials credentials) =>
            ChangeDelivery(deliveryOrder, o => o.DeliveryOperator = deliveryOperator == null ? null : GetUserById(deliveryOperator.Id));

        public void ChangeDeliveryMoveIds(Guid? movedToDeliveryId, Guid? movedFromDeliveryId, Guid? movedToTerminalGroupId, Guid? movedFromTerminalGroupId,
            IDeliveryOrder deliveryOrder, ICredentials credentials) => ChangeDelivery(deliveryOrder, o =>
        {
            o.MovedToDeliveryId = movedToDeliveryId;
            o.MovedFromDeliveryId = movedFromDeliveryId;
            o.MovedToTerminalGroupId = movedToTerminalGroupId;
            o.MovedFromTerminalGroupId = movedFromTerminalGroupId;
        });

        public void PrepareDeliveryForSending(IDeliveryOrder deliveryOrder, ICredentials credentials, bool printBill) => ChangeDelivery(deliveryOrder, o =>
        {
            o.DeliveryStatus = DeliveryStatus.Waiting;
            o.CookingFinishTime = o.CookingFinishTime ?? DateTime.Now;
            o.PackedTime = DateTime.Now;
            if (printBill) { o.Status = OrderStatus.Bill; o.BillTime = o.BillTime ?? DateTime.Now; }
        });

        public void SendDelivery(IDeliveryOrder deliveryOrder, ICredentials credentials) => ChangeDelivery(deliveryOrder, o =>
        {
            if (o.Courier == null && o.OrderType?.OrderServiceType == OrderServiceTypes.DeliveryByCourier)
                throw new InvalidOperationException($"Delivery {o.Number} has no courier.");
            o.DeliveryStatus = DeliveryStatus.OnWay;
            o.SendTime = DateTime.Now;
        });

        public void CancelSend(IDeliveryOrder deliveryOrder, ICredentials credentials) => ChangeDelivery(deliveryOrder, o =>
        {
            if (o.DeliveryStatus != DeliveryStatus.OnWay)
                throw new InvalidOperationException($"Delivery {o.Number} is not on the way.");
            o.DeliveryStatus = DeliveryStatus.Waiting;
            o.SendTime = null;
        });

        public void CancelNewDelivery(IDeliveryOrder deliveryOrder, IDeliveryCancelCause cancelCause, string comment, ICredentials credentials) => ChangeDelivery(deliveryOrder, o =>
        {
            // Only a delivery whose order is still being cooked or billed (not paid) can be cancelled.
            if (o.Status != OrderStatus.New && o.Status != OrderStatus.Bill || o.DeliveryStatus == DeliveryStatus.Cancelled || o.DeliveryStatus == DeliveryStatus.Closed)
                throw new CannotCancelNotNewDeliveryException(o.Id, $"Delivery {o.Number} is {o.Status}, {o.DeliveryStatus}: only a delivery not yet paid can be cancelled.");
            o.DeliveryStatus = DeliveryStatus.Cancelled;
            o.CancelCause = cancelCause;
            o.CancelComment = comment;
            o.CancelTime = DateTime.Now;
        });

        public void ChangeRideStatus(Guid rideId, RideStatus status, string details, ICredentials credentials) =>
            ChangeRide(rideId, (r, rev) => new Ride(r.Id, rev, r.OrderId, r.EcsId, r.ExternalId, status, details));
        public void ChangeRideExternalId(Guid rideId, string externalId) =>
            ChangeRide(rideId, (r, rev) => new Ride(r.Id, rev, r.OrderId, r.EcsId, externalId, r.Status, r.StatusDetails));

        public void CancelReserve(IReserve reserve, ReserveCancelReason cancelReason, ICredentials credentials)
        {
            var session = new EditSession(this);
            // The Front keeps the old reasons NotCome and Unknown under their current names.
            var reason = cancelReason == ReserveCancelReason.NotCome ? ReserveCancelReason.ClientNotAppeared : cancelReason == ReserveCancelReason.Unknown ? ReserveCancelReason.Other : cancelReason;
            session.OnReserve(reserve, r =>
            {
                if (r.Status == ReserveStatus.Closed)
                    throw new InvalidOperationException($"Reserve {r.Id} is already closed.");
                r.Status = ReserveStatus.Closed;
                r.CancelReason = reason;
            });
            SubmitChanges(session, credentials);
        }

        #endregion
    }
}
