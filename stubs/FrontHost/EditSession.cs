// Stand-in for the Front's edit sessions: changes are collected as stubs and closures, then applied at once by SubmitChanges.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api;
using FrontHost.Entities;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.JournalEvents;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Gender = Brarovo.Front.Api.Data.Brd.Gender;
using IDiscountCard = Brarovo.Front.Api.Data.Orders.IDiscountCard;
using IPaymentItem = Brarovo.Front.Api.Data.Payments.IPaymentItem;
using ChequeAdditionalInfo = Brarovo.Front.Api.Data.Payments.ChequeAdditionalInfo;

namespace FrontHost
{
    internal sealed class EditSession : IEditSession, ISubmittedEntities
    {
        private readonly OperationService front;
        private readonly List<Action> changes = new List<Action>();
        private readonly HashSet<object> created = new HashSet<object>();
        private readonly HashSet<Entity> touchedSet = new HashSet<Entity>();
        internal readonly List<Entity> Touched = new List<Entity>();
        internal readonly List<JournalEvent> JournalEvents = new List<JournalEvent>();
        private bool submitted;

        public EditSession(OperationService front) => this.front = front ?? throw new ArgumentNullException(nameof(front));

        public bool HasChanges => changes.Count > 0;

        internal void Apply()
        {
            if (submitted)
                throw new InvalidOperationException("The edit session is already submitted.");
            submitted = true;
            changes.ForEach(change => change());
        }

        private void Touch(Entity entity)
        {
            if (touchedSet.Add(entity))
                Touched.Add(entity);
        }

        private T New<T>(T stub) { created.Add(stub); return stub; }
        private static T Cast<T>(object stub, string what) where T : class => stub as T ?? throw new EntityStubUsingException($"{what} {stub?.GetType().Name ?? "null"} does not belong to this Front.");
        private static Order O(IOrderStub stub) => Cast<Order>(stub, "Order");
        private static CookingItem Item(object stub) => Cast<CookingItem>(stub, "Order item");
        private static Guid IdOf(object stub) => Cast<Entity>(stub, "Entity").Id;

        internal void OnOrder(IOrderStub stub, Action<Order> change)
        {
            var order = O(stub);
            changes.Add(() => { change(order); Touch(order); });
        }

        private void OnDelivery(IDeliveryOrderStub stub, Action<DeliveryOrder> change) => OnOrder(stub, o => change(Cast<DeliveryOrder>(o, "Delivery order")));

        internal void OnReserve(IReserveStub stub, Action<Reserve> change)
        {
            var reserve = Cast<Reserve>(stub, "Reserve");
            changes.Add(() => { change(reserve); Touch(reserve); });
        }

        private void OnClient(IClientStub stub, Action<Client> change)
        {
            var client = Cast<Client>(stub, "Client");
            changes.Add(() => { change(client); Touch(client); });
        }

        private Address ToAddress(AddressDto dto) => dto == null ? null : new Address
        {
            Street = dto.StreetId == Guid.Empty ? null : front.GetStreetById(dto.StreetId),
            Region = dto.RegionId == Guid.Empty ? null : front.GetRegionById(dto.RegionId),
            Index = dto.Index, House = dto.House, Building = dto.Building, Flat = dto.Flat, Entrance = dto.Entrance, Floor = dto.Floor,
            Doorphone = dto.Doorphone, ExternalCartographyId = dto.ExternalCartographyId, AdditionalInfo = dto.AdditionalInfo, Line1 = dto.Line1
        };

        internal static void Confirm(DeliveryOrder order, DateTime? confirmTime)
        {
            order.ConfirmTime = confirmTime;
            if (confirmTime != null && order.DeliveryStatus == DeliveryStatus.Unconfirmed)
                order.DeliveryStatus = DeliveryStatus.New;
            else if (confirmTime == null && order.DeliveryStatus == DeliveryStatus.New)
                order.DeliveryStatus = DeliveryStatus.Unconfirmed;
        }

        #region Orders, reserves and banquets

        public INewOrderStub CreateOrder(IEnumerable<ITable> tables, object orderOptions, bool isTab, object waiter)
        {
            var order = New(new Order { Id = Guid.NewGuid(), OpenTime = DateTime.Now, EstimatedGuestsCount = 1, Waiter = waiter as IUser });
            var tableList = (tables ?? Enumerable.Empty<ITable>()).Select(t => front.GetTableById(t.Id)).ToList();
            changes.Add(() =>
            {
                order.Number = front.NextOrderNumber();
                order.Waiter = order.Waiter ?? front.GetUser(front.GetDefaultCredentials());
                order.TableList.AddRange(tableList);
                Touch(order);
            });
            return order;
        }

        public INewDeliveryOrderStub CreateDeliveryOrder(Guid id, Guid deliveryId, object number, DateTime createTime, string phone, AddressDto address,
            DateTime? expectedDeliverTime, IOrderType orderType, IClientStub client, IUser createdBy, TimeSpan? deliveryDuration,
            object deliveryOperator, bool isCourierDelivery, bool hasIikoCardDiscounts, string phoneExtension)
        {
            var order = New(new DeliveryOrder
            {
                Id = id, DeliveryId = deliveryId, CreateTime = createTime, OpenTime = createTime, Phone = phone, PhoneExtension = phoneExtension,
                OrderType = orderType ?? throw new OrderWithoutTypeException(id), CreatedBy = createdBy, Duration = deliveryDuration, DeliveryOperator = deliveryOperator as IUser,
                HasFixedIikoCardDiscounts = hasIikoCardDiscounts, IsAsap = expectedDeliverTime == null, EstimatedGuestsCount = 1,
                ExpectedDeliverTime = expectedDeliverTime ?? createTime + (deliveryDuration ?? TimeSpan.FromMinutes(front.Data.DeliverySettings.DefaultDeliveryDurationMinutes)),
                DeliveryStatus = DeliveryStatus.Unconfirmed, Client = client == null ? null : Cast<Client>(client, "Client")
            });
            changes.Add(() =>
            {
                if (front.TryGetOrderById(id) != null)
                    throw new CannotCreateEntityException($"Order {id} already exists.");
                order.Number = number is int n ? n : front.NextOrderNumber();
                order.Address = ToAddress(address);
                order.ClientName = order.ClientName ?? order.Client?.Name;
                Touch(order);
            });
            return order;
        }

        public INewReserveStub CreateReserve(DateTime estimatedStartTime, string eventType, IClientStub client, IEnumerable<ITable> tables, Guid id) =>
            NewReserve(estimatedStartTime, eventType, client, tables, null, id);

        public INewReserveStub CreateBanquet(DateTime estimatedStartTime, string eventType, IClientStub client, IOrderStub order, Guid id) =>
            NewReserve(estimatedStartTime, eventType, client, O(order).TableList, O(order), id);

        private INewReserveStub NewReserve(DateTime estimatedStartTime, string eventType, IClientStub client, IEnumerable<ITable> tables, Order order, Guid id)
        {
            var reserve = New(new Reserve { Id = id, ExternalId = id, EstimatedStartTime = estimatedStartTime, GuestsComingTime = estimatedStartTime, ActivityType = eventType,
                Client = client == null ? null : Cast<Client>(client, "Client"), Order = order });
            changes.Add(() =>
            {
                if (front.TryGetReserveById(id) != null)
                    throw new CannotCreateEntityException($"Reserve {id} already exists.");
                reserve.TableList.AddRange(order?.TableList ?? tables.Select(t => front.GetTableById(t.Id)));
                if (order != null)
                {
                    order.IsBanquetOrder = true;
                    Touch(order);
                }
                Touch(reserve);
            });
            return reserve;
        }

        public void ChangeReserveComment(string comment, IReserveStub reserve) => OnReserve(reserve, r => r.Comment = comment);
        public void ChangeReserveDuration(TimeSpan duration, IReserveStub reserve) => OnReserve(reserve, r => r.Duration = duration);
        public void ChangeReserveReminder(bool shouldRemind, IReserveStub reserve) => OnReserve(reserve, r => r.ShouldRemind = shouldRemind);
        public void ChangeReserveGuestsCount(int guestsCount, IReserveStub reserve) => OnReserve(reserve, r => r.GuestsCount = guestsCount);
        public void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserveStub reserve) => OnReserve(reserve, r => r.EstimatedStartTime = estimatedStartTime);

        public void ChangeReserveTables(IEnumerable<ITable> tables, IReserveStub reserve)
        {
            var list = tables.Select(t => front.GetTableById(t.Id)).ToList();
            OnReserve(reserve, r => { r.TableList.Clear(); r.TableList.AddRange(list); });
        }

        public void ChangeOrderTables(IOrderStub order, IEnumerable<ITable> tables)
        {
            var list = tables.Select(t => front.GetTableById(t.Id)).ToList();
            OnOrder(order, o => { o.TableList.Clear(); o.TableList.AddRange(list); });
        }

        public void SetOrderType(IOrderType orderType, IOrderStub order) => OnOrder(order, o => o.OrderType = orderType ?? throw new OrderWithoutTypeException(o.Id));
        public void ChangeOrderOriginName(string originName, IOrderStub order) => OnOrder(order, o => o.OriginName = originName);
        public void ChangeOrderExternalNumber(string externalNumber, IOrderStub order) => OnOrder(order, o => o.ExternalNumber = externalNumber);
        public void ChangeOrderPricingTime(DateTime? pricingTime, IOrderStub order) => OnOrder(order, o => o.PricingTime = pricingTime);
        public void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrderStub order) => OnOrder(order, o => o.EstimatedGuestsCount = guestsCount);

        public INewOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
        {
            var guest = New(new Guest { Id = Guid.NewGuid(), Name = name });
            OnOrder(order, o => o.GuestList.Add(guest));
            return guest;
        }

        public void ChangePriceCategory(IPriceCategory priceCategory, IOrderStub order) => OnOrder(order, o => o.PriceCategory = priceCategory);
        public void MarkOrderAsTab(string tabName, IOrderStub order) => OnOrder(order, o => o.TabName = tabName);
        public void AddOrderExternalData(string key, ExternalDataItem value, IOrderStub order) => OnOrder(order, o => o.ExternalData[key] = value);
        public void DeleteOrderExternalData(string key, IOrderStub order) => OnOrder(order, o => o.ExternalData.Remove(key));
        public void SetChequeAdditionalInfo(ChequeAdditionalInfo chequeAdditionalInfo, IOrderStub order) => OnOrder(order, o => o.ChequeAdditionalInfo = chequeAdditionalInfo);
        public void ChangeOrderIikoCard5Coupon(string coupon, IOrderStub order) => OnOrder(order, o => o.IikoCard51Info.Coupon = coupon == null ? null : new Coupon { Number = coupon });
        public void ChangeOrderAppliedIikoCard5ManualConditions(IEnumerable<Guid> manualConditionIds, IOrderStub order) =>
            OnOrder(order, o => o.IikoCard51Info.AppliedManualConditions = manualConditionIds.ToList());
        public void SetOrderHasFixedIikoCardDiscounts(bool hasFixedDiscounts, IOrderStub order) => OnOrder(order, o => o.HasFixedIikoCardDiscounts = hasFixedDiscounts);

        #endregion

        #region Order items and combos

        private static Product Active(IProduct product)
        {
            var found = product as Product ?? throw new ArgumentNullException(nameof(product));
            return found.IsActive ? found : throw new CannotAddInactiveProductException(found);
        }

        private static void AddItem(Order order, CookingItem item)
        {
            if (order.FindItem(item.Id) != null)
                throw new CannotCreateEntityException($"Order {order.Id} already has item {item.Id}.");
            order.ItemList.Add(item);
        }

        public INewOrderProductItemStub AddOrderProductItem(Guid positionId, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest,
            IProductSize productSize, OrderItemCourse course, decimal? price)
        {
            var item = New(new ProductItem { Id = positionId, Amount = amount, Product = Active(product), Size = productSize, Course = course,
                Price = price ?? Active(product).PriceFor(productSize), IsPricePredefined = price != null, Guest = Cast<Guest>(guest, "Guest") });
            OnOrder(order, o => AddItem(o, item));
            return item;
        }

        public INewOrderCompoundItemStub AddOrderCompoundItem(IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize productSize, OrderItemCourse course)
        {
            var item = New(new CompoundItem { Id = Guid.NewGuid(), Template = ((IProduct)Active(product)).Template, Size = productSize, Course = course, Guest = Cast<Guest>(guest, "Guest") });
            OnOrder(order, o => AddItem(o, item));
            return item;
        }

        private INewOrderCompoundItemComponentStub AddComponent(Guid positionId, IProduct product, IOrderStub order, IOrderCompoundItemStub compound, decimal? price, bool primary)
        {
            var parent = Cast<CompoundItem>(compound, "Compound item");
            var component = New(new CompoundComponent { Id = positionId, Parent = parent, Product = Active(product),
                Price = price ?? Active(product).PriceFor(parent.Size), IsPricePredefined = price != null });
            OnOrder(order, o => { if (primary) parent.PrimaryComponent = component; else parent.SecondaryComponent = component; });
            return component;
        }

        public INewOrderCompoundItemComponentStub AddPrimaryComponent(Guid positionId, IProduct product, IOrderStub order, IOrderCompoundItemStub compound, decimal? price) =>
            AddComponent(positionId, product, order, compound, price, true);

        public INewOrderCompoundItemComponentStub AddSecondaryComponent(Guid positionId, IProduct product, IOrderStub order, IOrderCompoundItemStub compound, decimal? price) =>
            AddComponent(positionId, product, order, compound, price, false);

        private INewOrderModifierItemStub AddModifier(Guid positionId, int amount, IProduct product, IProductGroup productGroup, IOrderStub order,
            List<ModifierItem> modifiers, Func<decimal> parentAmount, decimal? price)
        {
            var modifier = New(new ModifierItem { Id = positionId, Amount = amount, Product = Active(product), ProductGroup = productGroup, ParentAmount = parentAmount,
                Price = price ?? Active(product).Price, IsPricePredefined = price != null });
            OnOrder(order, o => modifiers.Add(modifier));
            return modifier;
        }

        public INewOrderModifierItemStub AddOrderModifierItem(Guid positionId, int amount, IProduct product, IProductGroup productGroup, IOrderStub order,
            IOrderProductItemStub parent, object modifierParams, decimal? price)
        {
            var item = Cast<ProductItem>(parent, "Product item");
            return AddModifier(positionId, amount, product, productGroup, order, item.Modifiers, () => item.Amount, price);
        }

        public INewOrderModifierItemStub AddOrderModifierItem(Guid positionId, int amount, IProduct product, IProductGroup productGroup, IOrderStub order,
            IOrderCompoundItemStub parent, object modifierParams, decimal? price)
        {
            var item = Cast<CompoundItem>(parent, "Compound item");
            return AddModifier(positionId, amount, product, productGroup, order, item.CommonModifiers, () => item.Amount, price);
        }

        public INewOrderModifierItemStub AddOrderModifierItem(Guid positionId, int amount, IProduct product, IProductGroup productGroup, IOrderStub order,
            IOrderCompoundItemComponentStub parent, object modifierParams, decimal? price)
        {
            var component = Cast<CompoundComponent>(parent, "Compound component");
            return AddModifier(positionId, amount, product, productGroup, order, component.Modifiers, () => component.Parent.Amount, price);
        }

        public void AddOrderCombo(Guid id, string name, int amount, decimal price, Guid sourceId, Guid? programId,
            IReadOnlyDictionary<ComboGroupIdAndName, IOrderCookingItemStub> items, IOrderStub order, IOrderGuestItemStub guest, IProductSize productSize)
        {
            var combo = new Combo { Id = id, Name = name, Amount = amount, Price = price, SourceActionId = sourceId, ProgramId = programId, Size = productSize };
            foreach (var item in items)
                combo.Items[item.Key] = Item(item.Value).Id;
            OnOrder(order, o => o.ComboList.Add(combo));
        }

        public void ChangeOrderItemComment(string comment, IOrderStub order, IOrderCookingItemStub item) =>
            OnOrder(order, o => Item(item).Comment = new ItemComment { Comment = comment });

        public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order) =>
            OnOrder(order, o => Item(item).Amount = amount > 0 ? amount : throw new ArgumentOutOfRangeException(nameof(amount), amount, "Amount must be positive."));

        private void ChangeModifierAmount(int amount, IOrderStub order, IOrderModifierItemStub modifier) =>
            OnOrder(order, o => Cast<ModifierItem>(modifier, "Modifier").Amount = amount);

        public void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderProductItemStub parent, IOrderModifierItemStub modifier) => ChangeModifierAmount(amount, order, modifier);
        public void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderCompoundItemStub parent, IOrderModifierItemStub modifier) => ChangeModifierAmount(amount, order, modifier);
        public void ChangeOrderModifierItemAmount(int amount, IOrderStub order, IOrderCompoundItemComponentStub parent, IOrderModifierItemStub modifier) => ChangeModifierAmount(amount, order, modifier);

        public void ChangeComboAmount(int amount, IOrderCombo combo, IOrderStub order) =>
            OnOrder(order, o => (o.ComboList.FirstOrDefault(c => c.Id == combo.Id) ?? throw new EntityNotFoundException(combo.Id, typeof(IOrderCombo))).Amount = amount);

        public INewOrderCookingItemStub SplitOrderCookingItem(decimal amount, IOrderStub order, IOrderCookingItemStub item)
        {
            var source = Item(item);
            var part = New(source.CopyWithAmount(amount));
            OnOrder(order, o =>
            {
                if (amount <= 0 || amount >= source.Amount)
                    throw new ArgumentOutOfRangeException(nameof(amount), amount, $"Cannot split {amount} of {source.Amount}.");
                source.Amount -= amount;
                AddItem(o, part);
            });
            return part;
        }

        public void DeleteOrderItem(IOrderStub order, IOrderRootItem item) => OnOrder(order, o =>
        {
            var found = o.FindItem(item.Id) ?? throw new EntityNotFoundException(item.Id, typeof(IOrderRootItem));
            if (found.PrintTime != null)
                throw new InvalidOperationException($"Item {item.Id} is printed; delete it with DeletePrintedOrderItems.");
            o.ItemList.Remove(found);
            o.ComboList.RemoveAll(c => c.Items.ContainsValue(found.Id));
        });

        public void DeleteOrderCombo(IOrderCombo combo, IOrderStub order) => OnOrder(order, o => o.ComboList.RemoveAll(c => c.Id == combo.Id));

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrderStub order, IEnumerable<IOrderRootItem> items)
        {
            var ids = items.Select(i => i.Id).ToList();
            OnOrder(order, o =>
            {
                foreach (var id in ids)
                {
                    var found = o.FindItem(id) ?? throw new EntityNotFoundException(id, typeof(IOrderRootItem));
                    found.Deleted = true;
                    found.DeletionMethod = new DeletionMethod { Id = Guid.NewGuid(), Comment = comment, RemovalType = writeoffOptions.RemovalType };
                }
            });
        }

        public void AddDeliveryAutoAddition(IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o =>
        {
            foreach (var product in front.Data.DeliverySettings.AutoAdditionProductIds.Select(id => Active(front.TryGetProductById(id))))
                if (o.ItemList.OfType<ProductItem>().All(i => i.Product.Id != product.Id))
                    AddItem(o, new ProductItem { Id = Guid.NewGuid(), Product = product, Price = product.Price, Guest = o.GuestList.FirstOrDefault() });
        });

        #endregion

        #region Discounts

        private static DiscountItem FindDiscount(Order order, IDiscountType discountType) =>
            order.DiscountList.LastOrDefault(d => d.DiscountType.Id == discountType.Id) ?? throw new EntityNotFoundException(discountType.Id, typeof(IDiscountItem));

        public void AddDiscount(IDiscountType discountType, IOrderStub order) =>
            OnOrder(order, o => o.DiscountList.Add(new DiscountItem { DiscountType = discountType ?? throw new ArgumentNullException(nameof(discountType)) }));

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order) =>
            OnOrder(order, o => o.DiscountList.Add(new DiscountItem { DiscountType = discountType ?? throw new ArgumentNullException(nameof(discountType)), FlexibleSum = sum }));

        public void AddDiscountByCardNumber(string cardNumber, IOrderStub order, IDiscountCard discountCard) =>
            OnOrder(order, o => o.DiscountList.Add(new DiscountItem { DiscountType = discountCard.DiscountType, CardNumber = cardNumber }));

        public void AddCardLoyaltyDiscounts(IEnumerable<CardLoyaltyDiscount> discounts, IOrderStub order)
        {
            var items = discounts.Select(d => new DiscountItem
            {
                DiscountType = new DiscountType { Id = d.MarketingCampaignId, Name = d.MarketingCampaignName, CanApplySelectively = true, DiscountByFlexibleSum = true },
                PositionSums = (d.Discounts ?? new DiscountForOrderItem[0]).GroupBy(x => x.OrderItemId).ToDictionary(g => g.Key, g => g.Sum(x => x.Sum))
            }).ToList();
            OnOrder(order, o => o.DiscountList.AddRange(items));
        }

        public void ChangeSelectiveDiscount(IOrderStub order, IDiscountType discountType, IEnumerable<IOrderProductItemStub> products,
            IEnumerable<IOrderModifierItemStub> modifiers, IEnumerable<IOrderCompoundItemComponentStub> compoundComponents)
        {
            var ids = new HashSet<Guid>((products ?? Enumerable.Empty<IOrderProductItemStub>()).Select(IdOf)
                .Concat((modifiers ?? Enumerable.Empty<IOrderModifierItemStub>()).Select(IdOf))
                .Concat((compoundComponents ?? Enumerable.Empty<IOrderCompoundItemComponentStub>()).Select(IdOf)));
            OnOrder(order, o => FindDiscount(o, discountType).Positions = ids);
        }

        public void ChangeSelectiveDiscount(IEnumerable<(Guid positionId, decimal sum)> positionSums, IOrderStub order, IDiscountType discountType)
        {
            var sums = positionSums.GroupBy(p => p.positionId).ToDictionary(g => g.Key, g => g.Sum(p => p.sum));
            OnOrder(order, o => FindDiscount(o, discountType).PositionSums = sums);
        }

        public void DeleteDiscount(IDiscountItem discount, IOrderStub order) => OnOrder(order, o => o.DiscountList.Remove(Cast<DiscountItem>(discount, "Discount")));

        #endregion

        #region Payments

        public INewPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessedExternally, IPaymentItemAdditionalData additionalData, object paymentData,
            IPaymentType paymentType, IOrderStub order, object cashier, object terminal)
        {
            var payment = New(new PaymentItem { Id = Guid.NewGuid(), Type = paymentType ?? throw new ArgumentNullException(nameof(paymentType)), Sum = sum, AdditionalData = additionalData,
                IsExternal = true, IsProcessedExternally = isProcessedExternally, IsPreliminary = true, Status = PaymentStatus.New });
            OnOrder(order, o => o.PaymentList.Add(payment));
            return payment;
        }

        public INewPaymentItemStub AddExternalFiscalizedPaymentItem(decimal sum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrderStub order,
            object cashier, object terminal)
        {
            var payment = New(new PaymentItem { Id = Guid.NewGuid(), Type = paymentType ?? throw new ArgumentNullException(nameof(paymentType)), Sum = sum, AdditionalData = additionalData,
                IsExternal = true, IsProcessedExternally = true, IsFiscalizedExternally = true, IsPreliminary = true, Status = PaymentStatus.New });
            OnOrder(order, o => o.PaymentList.Add(payment));
            return payment;
        }

        private void DeletePayment(IPaymentItem paymentItem, IOrderStub order, bool external) => OnOrder(order, o =>
        {
            var found = o.PaymentList.FirstOrDefault(p => p.Id == paymentItem.Id) ?? throw new EntityNotFoundException(paymentItem.Id, typeof(IPaymentItem));
            if (found.IsExternal != external || found.Status == PaymentStatus.Processed && !found.IsProcessedExternally)
                throw new InvalidOperationException($"Payment {found.Id} cannot be deleted this way (external: {found.IsExternal}, status: {found.Status}).");
            o.PaymentList.Remove(found);
        });

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrderStub order) => DeletePayment(paymentItem, order, true);
        public void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order) => DeletePayment(paymentItem, order, false);

        #endregion

        #region Deliveries

        public void ChangeDeliveryComment(string comment, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => o.Comment = comment);
        public void ChangeDeliveryAddress(AddressDto address, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => o.Address = ToAddress(address));
        public void ChangeDeliveryLocation(double? latitude, double? longitude, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => { o.Latitude = latitude; o.Longitude = longitude; });
        public void ChangeDeliveryZone(string zone, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => o.Zone = zone);
        public void ChangeDeliveryFixedRestrictions(bool fixedRestrictions, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => o.FixedRestrictions = fixedRestrictions);
        public void ChangeDeliveryConfirmTime(DateTime? confirmTime, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => Confirm(o, confirmTime));
        public void ChangeDeliveryMarketingSource(IDeliveryOrderStub deliveryOrder, IMarketingSource marketingSource) => OnDelivery(deliveryOrder, o => o.MarketingSource = marketingSource);
        public void ChangeDeliveryClientName(string clientName, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => o.ClientName = clientName);
        public void ChangeDeliverySplitBetweenPersons(bool splitBetweenPersons, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => o.SplitBetweenPersons = splitBetweenPersons);

        public void ChangeDeliveryCourier(bool isCourierDelivery, IDeliveryOrderStub deliveryOrder, IUser courier) => OnDelivery(deliveryOrder, o =>
        {
            var user = courier == null ? null : (User)front.GetUserById(courier.Id);
            if (user != null && !user.RoleIds.Any(id => RestaurantData.Find(front.Data.Roles, id)?.Courier == true))
                throw new InvalidOperationException($"{user.Name} has no courier role.");
            o.Courier = user;
            o.IsCourierSelectedManually = courier != null;
        });

        public void ChangeDeliveryExternalCourierService(Guid serviceId, string serviceName, IDeliveryOrderStub deliveryOrder) =>
            OnDelivery(deliveryOrder, o => o.ExternalCourierServiceData = new KeyValuePair<Guid, string>(serviceId, serviceName));

        public void ChangeDeliveryProblemStatus(bool hasProblem, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => o.HasProblem = hasProblem);
        public void ChangeDeliveryProblemComment(string problem, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => o.ProblemComment = problem);
        public void ChangeDeliveryActualDeliverTime(DateTime? actualDeliverTime, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => o.ActualDeliverTime = actualDeliverTime);
        public void SetDeliveryDelivered(IDeliveryOrderStub deliveryOrder) =>
            OnDelivery(deliveryOrder, o => { o.DeliveryStatus = DeliveryStatus.Delivered; o.ActualDeliverTime = o.ActualDeliverTime ?? DateTime.Now; });
        public void SetDeliveryUndelivered(IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => { o.DeliveryStatus = DeliveryStatus.OnWay; o.ActualDeliverTime = null; });
        public void SetDeliveryCloseTime(DateTime? closeTime, IDeliveryOrderStub deliveryOrder) => OnDelivery(deliveryOrder, o => o.DeliveryCloseTime = closeTime);

        #endregion

        #region Clients

        private static List<Phone> Phones(IEnumerable<PhoneDto> phones) => (phones ?? Enumerable.Empty<PhoneDto>()).Select(p => new Phone { Value = p.PhoneValue, IsMain = p.IsMain }).ToList();

        public INewClientStub CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, object cardNumber, DateTime? dateCreated)
        {
            var client = New(new Client { Id = id, Name = name, PhoneList = Phones(phones), CardNumber = cardNumber?.ToString(), DateCreated = dateCreated ?? DateTime.Now });
            changes.Add(() =>
            {
                if (front.TryGetClientById(id) != null)
                    throw new CannotCreateEntityException($"Client {id} already exists.");
                Touch(client);
            });
            return client;
        }

        public void ChangeClientName(string name, IClientStub client) => OnClient(client, c => c.Name = name);
        public void ChangeClientSurname(string surname, IClientStub client) => OnClient(client, c => c.Surname = surname);
        public void ChangeClientComment(string comment, IClientStub client) => OnClient(client, c => c.Comment = comment);
        public void ChangeClientEmails(IEnumerable<EmailDto> emails, IClientStub client) =>
            OnClient(client, c => c.EmailList = emails.Select(e => new Email { Value = e.EmailValue, Comment = e.Comment }).ToList());
        public void ChangeClientPhones(IEnumerable<PhoneDto> phones, IClientStub client) => OnClient(client, c => c.PhoneList = Phones(phones));
        public void ChangeClientAddresses(IEnumerable<AddressDto> addresses, int? mainAddressIndex, IClientStub client) =>
            OnClient(client, c => { c.AddressList = addresses.Select(ToAddress).ToList(); c.MainAddressIndex = mainAddressIndex; });
        public void ChangeClientMainAddressIndex(int mainAddressIndex, IClientStub client) => OnClient(client, c => c.MainAddressIndex = mainAddressIndex);
        public void ChangeClientBirthDate(DateTime? birthDate, IClientStub client) => OnClient(client, c => c.BirthDate = birthDate);
        public void ChangeClientGender(Gender gender, IClientStub client) => OnClient(client, c => c.Gender = gender);
        public void ChangeClientReceivesOrderStatusNotifications(bool receivesOrderStatusNotifications, IClientStub client) =>
            OnClient(client, c => c.ReceivesOrderStatusNotifications = receivesOrderStatusNotifications);

        #endregion

        #region Journal events

        public INewJournalEventStub CreateJournalEvent(string name, Severity severity, string text, DateTime time)
        {
            var journalEvent = New(new JournalEvent { Name = name, Severity = severity, Text = text, Time = time });
            changes.Add(() => JournalEvents.Add(journalEvent));
            return journalEvent;
        }

        public void SetJournalEventAttribute(string name, string value, INewJournalEventStub journalEvent) =>
            changes.Add(() => Cast<JournalEvent>(journalEvent, "Journal event").Attributes[name] = value);

        #endregion

        #region Submitted entities

        private T Submitted<T>(object stub) where T : class
        {
            if (!submitted || !created.Contains(stub))
                throw new EntityStubUsingException($"{stub?.GetType().Name ?? "null"} was not created by this submitted edit session.");
            return Cast<T>(stub, typeof(T).Name);
        }

        public IOrder Get(INewOrderStub stub) => Submitted<Order>(stub);
        public IDeliveryOrder Get(INewDeliveryOrderStub stub) => Submitted<DeliveryOrder>(stub);
        public IReserve Get(INewReserveStub stub) => Submitted<Reserve>(stub);
        public IOrderCookingItem Get(INewOrderCookingItemStub stub) => Submitted<CookingItem>(stub);
        public IPaymentItem Get(INewPaymentItemStub stub) => Submitted<PaymentItem>(stub);

        #endregion
    }
}
