/*
 * Turns incoming transport requests for reserves, banquets, delivery orders and table orders into
 * front entities. It records every change in one edit session and submits them together. Each
 * public entry point runs inside ExecuteContinuousOperationWithCorrectErrorHandling and builds a
 * ConvertContext from the delegate's IOperationService; that context supplies the EditSession and
 * the order id used in validation errors. A private Convert overload creates the order stub and
 * hands it to AddChangesInEditSession for guests, items, combos, payments, discounts and external
 * data. Follow-up steps need saved entities, so they run only after SubmitChanges: prepay
 * processing, external ids, tips, attaching guests and printing. ConvertContext also collects the
 * created product, modifier and compound-component stubs by position id, and selective discounts
 * look them up, so items must be added before discounts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Brarovo.Framework.Common;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Transport.Common;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder.Wrappers;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.TableOrders;
using Brarovo.Front.Localization.Resources;
using IDiscountCard = Brarovo.Front.Api.Data.Orders.IDiscountCard;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
	public sealed partial class OrderConverter
	{
		/// <summary>
		/// Used by every FindOrCreateCustomer call on this instance. It looks up an existing client
		/// from the customer data and phone, and the result decides whether the client is created
		/// or updated in the edit session.
		/// </summary>
		private readonly CustomerSearcher customerSearcher = new CustomerSearcher();
		/// <summary>
		/// Used only by the delivery-order entry point. It turns the request's delivery point into
		/// an AddressConvertResult before the order stub exists, because the stub, the delivery
		/// location and the customer's address all need the converted address.
		/// </summary>
		private readonly AddressConverter addressConverter = new AddressConverter();

		/// <summary>
		/// Creates a reserve, or a banquet when the request carries an order, and returns the saved
		/// reserve. For a banquet the returned reserve is read again by id after prepayments, so it
		/// reflects the processed payments. savedReserve is assigned inside the delegate and
		/// returned after the operation completes.
		/// </summary>
		public IReserve Convert(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateReserveRequest request)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			IReserve savedReserve = null;

			// Conversion and submit happen inside one continuous operation. The ConvertContext
			// built from the delegate's IOperationService provides the EditSession that every step
			// writes into. Stubs created there turn into entities only at SubmitChanges.
			PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(delegate (IOperationService operationService)
			{
				ConvertContext context = new ConvertContext(operationService, request.Id);
				PluginContextEx.Log.Info("Start reserve convert.");

				// The private Convert fills this list with payment stubs flagged IsPrepay. They
				// can be processed only after submit, once each stub can be resolved to a saved
				// payment item through submittedEntities.
				List<INewPaymentItemStub> paymentsToProcessPrepay = new List<INewPaymentItemStub>();
				INewReserveStub createdReserveStub = Convert(context, request, paymentsToProcessPrepay);

				PluginContextEx.Log.Info("Finish reserve convert.");

				ICredentials credentials = operationService.GetCredentials();
				PluginContextEx.Log.Info("Start reserve save.");
				// One submit persists the client, the order, the banquet or reserve, the items and
				// the payments together. The returned ISubmittedEntities is the map that turns
				// createdReserveStub into the saved reserve below.
				ISubmittedEntities submittedEntities = operationService.SubmitChanges(context.EditSession, credentials);
				PluginContextEx.Log.Info("Finish reserve save.");

				savedReserve = submittedEntities.Get(createdReserveStub);
				// Only the order branch of the private Convert adds payments, so a plain reserve
				// never has prepayments to process. Both checks must hold before the order is
				// treated as prepayable. The reserve is re-read afterwards because
				// ProcessPrepayments refreshes only the order, not the reserve that wraps it.
				if (savedReserve.Order != null && request.Order != null)
				{
					ProcessPrepayments(operationService, paymentsToProcessPrepay, savedReserve.Order, credentials, submittedEntities);
					savedReserve = operationService.GetReserveById(savedReserve.Id);
				}
			});

			return savedReserve;
		}

		/// <summary>
		/// Maps the transport cancel reason one to one onto the front enum. Only the three listed
		/// members are handled. Any other numeric value throws InvalidEnumArgumentException, with
		/// the raw int included for diagnosis.
		/// </summary>
		public static ReserveCancelReason Convert(global::iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason cancelReason)
		{
			switch (cancelReason)
			{
				case global::iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason.NotCome:
					return ReserveCancelReason.NotCome;
				case global::iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason.ClientRefused:
					return ReserveCancelReason.ClientRefused;
				case global::iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason.Unknown:
					return ReserveCancelReason.Unknown;
				default:
					throw new InvalidEnumArgumentException("cancelReason", (int)cancelReason, typeof(global::iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason));
			}
		}

		/// <summary>
		/// Records the reserve or banquet in the edit session and returns its stub without
		/// submitting. When an order is present, the order stub is created first on the requested
		/// tables and filled by AddChangesInEditSession, with EstimatedStartTime as pricing time
		/// and the customer name as guest name. CreateBanquet then wraps it. Without an order,
		/// CreateReserve books the tables directly. Comment, duration, reminder and guest count are
		/// set on either kind of stub afterwards.
		/// </summary>
		private INewReserveStub Convert(ConvertContext context, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateReserveRequest request, IList<INewPaymentItemStub> paymentsToProcessPrepay)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			// The customer is resolved before the reserve because both CreateBanquet and
			// CreateReserve take the client stub carried in CustomerData.
			CustomerData customerData = FindOrCreateCustomer(context, request.Customer, request.Phone);
			// Each table id is looked up through the global operations service rather than the
			// edit session. The resulting array keeps the request's order of ids.
			ITable[] tables = request.TableIds.Select(delegate (Guid x)
			{
				return PluginContext.Operations.GetTableById(x);
			}).ToArray<ITable>();

			INewReserveStub createdReserveStub;
			if (request.Order != null)
			{
				INewOrderStub createdOrderStub = context.EditSession.CreateOrder(tables, null, false, null);
				// OrderTypeId is optional. A null id leaves orderType null, and
				// AddChangesInEditSession then skips SetOrderType.
				IOrderType orderType = (request.Order.OrderTypeId != null) ? CashServerEntityHelper.GetOrderType(request.Order.OrderTypeId.Value) : null;
				AddChangesInEditSession(context, request.Order, createdOrderStub, request.EstimatedStartTime, paymentsToProcessPrepay, request.Customer.Name, request.GuestsCount, orderType, null, request.ExternalNumber, null, null);
				// EventType may be null in the request, so an empty string is passed to the
				// session instead. The same substitution is used in the reserve branch.
				createdReserveStub = context.EditSession.CreateBanquet(request.EstimatedStartTime, request.EventType ?? string.Empty, customerData.Customer, createdOrderStub, request.Id);
			}
			else
			{
				createdReserveStub = context.EditSession.CreateReserve(request.EstimatedStartTime, request.EventType ?? string.Empty, customerData.Customer, tables, request.Id);
			}
			// A null, empty or whitespace-only comment is not stored on the reserve.
			if (!string.IsNullOrWhiteSpace(request.Comment))
			{
				context.EditSession.ChangeReserveComment(request.Comment, createdReserveStub);
			}
			// The request gives the duration in whole minutes, so 90 becomes a TimeSpan of one
			// hour thirty minutes. A value of 0 is still written, as a zero duration.
			context.EditSession.ChangeReserveDuration(TimeSpan.FromMinutes(request.DurationInMinutes), createdReserveStub);
			context.EditSession.ChangeReserveReminder(request.ShouldRemind, createdReserveStub);
			// For a banquet the same count was already written as the order's estimated guest
			// count inside AddChangesInEditSession; this call sets it on the reserve itself.
			context.EditSession.ChangeReserveGuestsCount(request.GuestsCount, createdReserveStub);

			return createdReserveStub;
		}

		/// <summary>
		/// Creates a delivery order and returns it together with the duration of SubmitChanges in
		/// milliseconds. Both arguments are required, and orderType comes from the caller. After
		/// submit the order passes through prepayment processing, gets its external id from
		/// DeliveryId, and receives tips. Each step that returns an order hands its result to the
		/// next, so the returned order is the latest copy read.
		/// </summary>
		public (IDeliveryOrder result, long creationTime) Convert(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrderRequest request, IOrderType orderType)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (orderType == null)
			{
				throw new ArgumentNullException("orderType");
			}

			IDeliveryOrder savedOrder = null;
			long creationTime = 0;
			PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(delegate (IOperationService operationService)
			{
				ConvertContext context = new ConvertContext(operationService, request.Id);
				PluginContextEx.Log.Info("Start order convert.");
				PluginContextEx.Log.Info("Start address convert.");
				// A request without a DeliveryPoint creates the order with no address, no
				// coordinates and no address for the customer. AutoCreateStreet is passed through
				// to the converter unchanged.
				AddressConvertResult addressConvertResult = (request.DeliveryPoint != null) ? addressConverter.Convert(request.DeliveryPoint, request.AutoCreateStreet) : null;
				PluginContextEx.Log.Info("Finish address convert.");

				// The private Convert fills this list with the prepay payment stubs, which are
				// processed only after the order has been saved.
				List<INewPaymentItemStub> paymentsToProcessPrepay = new List<INewPaymentItemStub>();
				INewDeliveryOrderStub createdOrderStub = Convert(context, request, addressConvertResult, orderType, paymentsToProcessPrepay);
				PluginContextEx.Log.Info("Finish order convert. Start order save.");
				ICredentials credentials = operationService.GetCredentials();
				// Only SubmitChanges is timed, not the conversion before it. The elapsed
				// milliseconds are logged through GetSecondsFromMilliseconds and returned to the
				// caller as creationTime.
				Stopwatch stopwatch = Stopwatch.StartNew();
				ISubmittedEntities submittedEntities = operationService.SubmitChanges(context.EditSession, credentials);
				stopwatch.Stop();
				PluginContextEx.Log.Info("Finish order save.");
				creationTime = stopwatch.ElapsedMilliseconds;
				PluginContextEx.Log.Info("Creation time - " + creationTime.GetSecondsFromMilliseconds() + ".");

				savedOrder = submittedEntities.Get(createdOrderStub);
				// ProcessPrepayments returns the same object when nothing is prepaid, or a fresh
				// read by id otherwise. That is why deliveryOrder, not savedOrder, is passed to
				// the next steps.
				IDeliveryOrder deliveryOrder = this.ProcessPrepayments(operationService, paymentsToProcessPrepay, savedOrder, credentials, submittedEntities);
				OrderExternalIdHelper.SetExternalId(deliveryOrder, operationService, request.DeliveryId, credentials);
				// AddDonations returns deliveryOrder unchanged when there are no tips, and
				// otherwise the order read again after the tips were added. Either result becomes
				// the returned order.
				savedOrder = this.AddDonations(operationService, request.Id, request.Tips, deliveryOrder, credentials);
			});

			return new ValueTuple<IDeliveryOrder, long>(savedOrder, creationTime);
		}

		/// <summary>
		/// Creates a table order from the request. ConvertContext is keyed by ExternalId because
		/// this request has no separate order id. After submit it processes prepayments, sets the
		/// external id, attaches the guest client if one was resolved, and adds tips. It prints
		/// cooking items last, and only when AutoServicePrint is set.
		/// </summary>
		public IOrder Convert(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateTableOrderRequest request)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			IOrder result = null;
			PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(delegate (IOperationService operationService)
			{
				ConvertContext context = new ConvertContext(operationService, request.ExternalId);
				PluginContextEx.Log.Info("Start order convert.");

				List<INewPaymentItemStub> paymentsToProcessPrepay = new List<INewPaymentItemStub>();
				// The table-order overload returns a tuple: Item1 is the order stub, and Item2 is
				// an optional client id to attach once the order is saved.
				var converted = Convert(context, request, paymentsToProcessPrepay);
				INewOrderStub createdOrderStub = converted.Item1;
				Guid? guestId = converted.Item2;

				PluginContextEx.Log.Info("Finish order convert.");

				ICredentials credentials = operationService.GetCredentials();
				PluginContextEx.Log.Info("Start order save.");
				ISubmittedEntities submittedEntities = operationService.SubmitChanges(context.EditSession, credentials);
				PluginContextEx.Log.Info("Finish order save.");

				IOrder savedOrder = submittedEntities.Get(createdOrderStub);
				savedOrder = ProcessPrepayments(operationService, paymentsToProcessPrepay, savedOrder, credentials, submittedEntities);
				OrderExternalIdHelper.SetExternalId(savedOrder, operationService, request.ExternalId, credentials);

				// The guest is attached through the operation service after submit, not in the
				// edit session. That call needs both the saved order and a client fetched by id.
				if (guestId.HasValue)
				{
					IClient client = operationService.GetClientById(guestId.Value);
					PluginContextEx.Log.Info($"Adding guest {guestId.Value} to the order {savedOrder.Id}.");
					operationService.AddClientToOrder(savedOrder, client, credentials);
				}

				savedOrder = AddDonations(operationService, request.ExternalId, request.Tips, savedOrder, credentials);
				// Only cooking items are printed; other kinds of root items are filtered out by
				// OfType.
				IOrderCookingItem[] orderItems = (from x in savedOrder.Items.OfType<IOrderCookingItem>()
												  select x).ToArray<IOrderCookingItem>();
				// PrintOrderItems throws on an empty list, so this guard is required. An order
				// without cooking items keeps the copy returned by AddDonations.
				if (orderItems.Length > 0)
				{
					savedOrder = PrintOrderItems(operationService, credentials, savedOrder, orderItems, request.AutoServicePrint);
				}
				result = savedOrder;
			});

			return result;
		}

		/// <summary>
		/// Adds items and combos to an already saved order for the given guest, submits them, and
		/// prints only the newly created cooking items. orderItems is required, but combos may be
		/// null. The created stubs are resolved against the submit result, so items that were
		/// already on the order are not printed again.
		/// </summary>
		public void AddOrderItems(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem[] orderItems, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Combo[] combos, IOrder order, IOrderGuestItemStub guest, bool autoServicePrint)
		{
			if (orderItems == null)
			{
				throw new ArgumentNullException("orderItems");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (guest == null)
			{
				throw new ArgumentNullException("guest");
			}

			PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(delegate (IOperationService operationService)
			{
				// The saved order's id serves as the context id, so validation errors raised while
				// adding refer to this order.
				ConvertContext context = new ConvertContext(operationService, order.Id);
				INewOrderCookingItemStub[] createdOrderItemStubs = AddOrderItemsAndCombos(orderItems, combos, order, guest, context);
				ICredentials credentials = operationService.GetCredentials();
				ISubmittedEntities submittedEntities = operationService.SubmitChanges(context.EditSession, credentials);
				// The order is read again after submit so that the order passed to printing
				// already contains the new items.
				IOrder savedOrder = operationService.GetOrderById(order.Id);
				IOrderCookingItem[] savedCookingItems = (from x in createdOrderItemStubs
														 select submittedEntities.Get(x)).ToArray<IOrderCookingItem>();
				if (savedCookingItems.Length > 0)
				{
					// The order returned by PrintOrderItems is not used, because this method
					// returns nothing.
					PrintOrderItems(operationService, credentials, savedOrder, savedCookingItems, autoServicePrint);
				}
			});
		}

		/// <summary>
		/// Adds one payment stub per transport payment, in array order. Stubs flagged IsPrepay are
		/// appended to paymentsToProcessPrepay, and the caller processes them after submit. Each
		/// payment type is resolved by id, and the additional data is chosen from the payment's
		/// concrete class by RetrievePaymentItemAdditionalData. Externally fiscalized payments go
		/// through a separate session call that takes no IsProcessedExternally flag.
		/// </summary>
		public void AddPaymentsToEditSession(IEditSession editSession, IOrderStub order, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Payment[] payments, IList<INewPaymentItemStub> paymentsToProcessPrepay)
		{
			foreach (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Payment payment in payments)
			{
				IPaymentType paymentType = CashServerEntityHelper.GetPaymentType(payment.PaymentTypeId);
				IPaymentItemAdditionalData paymentItemAdditionalData = OrderConverter.RetrievePaymentItemAdditionalData(payment, paymentType);
				PluginContextEx.Log.Info($"Adding payment {paymentType.Kind} {paymentType.Name} {payment.Sum}, isPrepay: {payment.IsPrepay}");

				// The branch depends only on IsFiscalizedExternally. For example, a payment with
				// IsFiscalizedExternally true and IsProcessedExternally false still uses
				// AddExternalFiscalizedPaymentItem, and the processed flag is not passed.
				INewPaymentItemStub createdPaymentItemStub = (!payment.IsFiscalizedExternally) ? editSession.AddExternalPaymentItem(payment.Sum, payment.IsProcessedExternally, paymentItemAdditionalData, null, paymentType, order, null, null) : editSession.AddExternalFiscalizedPaymentItem(payment.Sum, paymentItemAdditionalData, paymentType, order, null, null);
				if (payment.IsPrepay)
				{
					paymentsToProcessPrepay.Add(createdPaymentItemStub);
				}
			}
		}

		/// <summary>
		/// Adds each tips entry to an already saved order through the operation service, outside
		/// any edit session, and then reads the order again. Null or empty tips return savedOrder
		/// as is, with no service call. Every tips type must be one of the donation types
		/// compatible with the order. The first entry without a match throws
		/// OrderValidationException with TipsTypeNotApplicable; entries before it have already been
		/// added.
		/// </summary>
		public T AddDonations<T>(IOperationService operationService, Guid orderId, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.TipsPayment[] tips, T savedOrder, ICredentials credentials) where T : IOrder
		{
			if (tips == null || !tips.Any<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.TipsPayment>())
			{
				return savedOrder;
			}
			PluginContextEx.Log.Info("start adding tips");
			// The compatible types are fetched once before the loop, so every entry is checked
			// against the order as it was before any tips were added.
			IReadOnlyList<IDonationType> donationTypes = operationService.GetDonationTypesCompatibleWith(savedOrder);
			foreach (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.TipsPayment payment in tips)
			{
				Guid paymentTypeId = payment.PaymentTypeId;
				IDonationType donationType = donationTypes.FirstOrDefault((IDonationType dt) => dt.Id == payment.TipsTypeId) ?? throw new OrderValidationException(orderId, ErrorCode.TipsTypeNotApplicable, "Specified tips type is not applicable to the current order.", TransportLocalResources.ProblemUpdateDeliveryPayments, null);
				IPaymentType paymentType = CashServerEntityHelper.GetPaymentType(paymentTypeId);
				// Tips payments go through the same additional-data selection as regular payments,
				// so a cash type needs a CashTipsPayment and a card type needs a CardTipsPayment.
				IPaymentItemAdditionalData paymentItemAdditionalData = OrderConverter.RetrievePaymentItemAdditionalData(payment, paymentType);
				operationService.AddDonation(savedOrder, donationType, paymentType, paymentItemAdditionalData, payment.IsProcessedExternally, payment.Sum, credentials, null);
			}
			// The cast through object lets the re-read IOrder be returned as T. If the fetched
			// object does not implement T, the cast throws InvalidCastException.
			return (T)(object)operationService.GetOrderById(savedOrder.Id);
		}

		/// <summary>
		/// Processes the prepay stubs collected during conversion against the saved order.
		/// createdEntities and the stubs are passed together to
		/// PaymentProccessing.ProcessPrepayments. An empty list returns savedOrder untouched with
		/// no service call. Otherwise the order is read again so the caller sees its updated
		/// payments.
		/// </summary>
		public T ProcessPrepayments<T>(IOperationService operationService, IList<INewPaymentItemStub> paymentsToProcessPrepay, T savedOrder, ICredentials credentials, ISubmittedEntities createdEntities) where T : IOrder
		{
			if (!paymentsToProcessPrepay.Any<INewPaymentItemStub>())
			{
				return savedOrder;
			}
			PaymentProccessing.ProcessPrepayments(operationService, credentials, paymentsToProcessPrepay, savedOrder, createdEntities);
			return (T)(object)operationService.GetOrderById(savedOrder.Id);
		}

		/// <summary>
		/// Replaces every payment of an existing order. DeletePayments unprocesses any processed
		/// prepayments and queues deletion of all payments, and then the new payments are queued in
		/// the same edit session. Nothing is submitted here. The caller submits editSession and
		/// then processes the returned prepay stubs.
		/// </summary>
		public IList<INewPaymentItemStub> ChangePayments(IOperationService operationService, IEditSession editSession, IOrder order, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Payment[] payments, ICredentials credentials)
		{
			if (operationService == null)
			{
				throw new ArgumentNullException("operationService");
			}
			if (editSession == null)
			{
				throw new ArgumentNullException("editSession");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (payments == null)
			{
				throw new ArgumentNullException("payments");
			}
			if (credentials == null)
			{
				throw new ArgumentNullException("credentials");
			}

			// DeletePayments may return a copy of the order read again after unprocessing. The new
			// payments are attached to that copy.
			order = DeletePayments<IOrder>(operationService, editSession, order, credentials);
			PluginContextEx.Log.Info($"Adding {payments.Length} payments to order {order.Id}");
			List<INewPaymentItemStub> paymentsToProcessPrepay = new List<INewPaymentItemStub>();
			AddPaymentsToEditSession(editSession, order, payments, paymentsToProcessPrepay);
			return paymentsToProcessPrepay;
		}

		/// <summary>
		/// Works in two phases. First, each prepay payment that is processed, or processed
		/// externally, is unprocessed at once through the operation service. Then every payment of
		/// the latest order copy is queued for deletion in editSession. The returned order is that
		/// latest copy, cast to T.
		/// </summary>
		public T DeletePayments<T>(IOperationService operationService, IEditSession editSession, IOrder order, ICredentials credentials) where T : IOrder
		{
			if (operationService == null)
			{
				throw new ArgumentNullException("operationService");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (credentials == null)
			{
				throw new ArgumentNullException("credentials");
			}

			PluginContextEx.Log.Info($"Deleting {order.Payments.Count} payments in order {order.Id}");
			// A payment is selected only when it is a prepayment and is either processed or
			// processed externally. For example, with A (prepay, processed), B (prepay, not
			// processed) and C (not prepay, processed), only A is unprocessed; all three are later
			// queued for deletion.
			IPaymentItem[] processedPayments = (from p in order.Payments
												where (p.Status == PaymentStatus.Processed || p.IsProcessedExternally) && p.IsPrepay
												select p).ToArray<IPaymentItem>();
			PluginContextEx.Log.Info(string.Format("Count of processed payments: {0}", processedPayments.Length));
			if (processedPayments.Any<IPaymentItem>())
			{
				foreach (IPaymentItem paymentItem in processedPayments)
				{
					PluginContextEx.Log.Info(string.Format("Unprocess payment {0}, sum: {1},", paymentItem.Id, paymentItem.Sum) + string.Format(" isPrepay: {0}", paymentItem.IsPrepay));
					operationService.UnprocessPayment(order, paymentItem, credentials, null, false);
					// The order is read again after each unprocess, so the next unprocess and the
					// delete loop work on state that reflects the previous change.
					order = operationService.GetOrderById(order.Id);
				}
			}
			// This loop runs over the possibly refreshed order, so each deletion refers to the
			// payment item as it stands after unprocessing.
			foreach (IPaymentItem paymentItem in order.Payments)
			{
				PluginContextEx.Log.Info(string.Format("Deleting payment {0} {1},", paymentItem.Id, paymentItem.Sum) + string.Format(" isExternal: {0}, isPrepay: {1}", paymentItem.IsExternal, paymentItem.IsPrepay));
				// External and regular payment items need different delete calls. IsExternal on
				// each item decides which one is used.
				if (paymentItem.IsExternal)
				{
					editSession.DeleteExternalPaymentItem(paymentItem, order);
				}
				else
				{
					editSession.DeletePaymentItem(paymentItem, order);
				}
			}
			return (T)(object)order;
		}

		/// <summary>
		/// Replaces all items and combos of a banquet order. The existing ones are queued for
		/// deletion, and the new ones are added for the order's first guest and submitted. A null
		/// order or a non-banquet order throws before any operation starts. Submit happens only
		/// when the session recorded changes, so an order with no items or combos, given empty
		/// input, submits nothing.
		/// </summary>
		public void ChangeBanquetOrderItems(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem[] orderItems, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Combo[] combos, IOrder order)
		{
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (!order.IsBanquetOrder)
			{
				throw new InvalidOperationException("Operation allowed only for banquet orders.");
			}
			PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(delegate (IOperationService operationService)
			{
				ConvertContext context = new ConvertContext(operationService, order.Id);
				// Deletions are queued before the additions, so the order ends up with exactly the
				// items and combos from the request.
				DeleteOrderItemsNonCommited(order, context.EditSession);
				// Only the first guest receives the new items. An order without guests throws
				// here, before SubmitChanges runs.
				IOrderGuestItem guest = order.Guests.FirstOrDefault<IOrderGuestItem>();
				if (guest == null)
				{
					throw new InvalidOperationException("Order must have at least one guest.");
				}
				// A null item list is replaced by an empty array because AddOrderItemsAndCombos
				// rejects null items. Combos are still added, and a null combos array is allowed.
				AddOrderItemsAndCombos(orderItems ?? Array.Empty<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem>(), combos, order, guest, context);
				if (context.EditSession.HasChanges)
				{
					ICredentials credentials = operationService.GetCredentials();
					operationService.SubmitChanges(context.EditSession, credentials);
				}
			});
		}

		/// <summary>
		/// Queues deletion of every root item and every combo of the order in editSession, without
		/// submitting. The Any checks only skip empty collections; they do not change the result.
		/// </summary>
		public void DeleteOrderItemsNonCommited(IOrder order, IEditSession editSession)
		{
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (editSession == null)
			{
				throw new ArgumentNullException("editSession");
			}
			if (order.Items.Any<IOrderRootItem>())
			{
				foreach (IOrderRootItem item in order.Items)
				{
					editSession.DeleteOrderItem(order, item);
				}
			}
			if (order.Combos.Any<IOrderCombo>())
			{
				foreach (IOrderCombo combo in order.Combos)
				{
					editSession.DeleteOrderCombo(combo, order);
				}
			}
		}

		/// <summary>
		/// Copies a coupon and a list of manual conditions from the card info onto the order stub.
		/// A null or empty coupon is skipped. A null condition list leaves the conditions
		/// untouched, while an empty list is passed on and replaces them with none. The list is
		/// copied with ToList before it is handed to the session.
		/// </summary>
		public void AddIikoCard5Info(IEditSession editSession, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.IikoCard5Info iikoCard5Info, IOrderStub order)
		{
			string coupon = iikoCard5Info.Coupon;
			if (!coupon.IsNullOrEmpty())
			{
				PluginContextEx.Log.Info("Change order iikoCard5 coupon");
				editSession.ChangeOrderIikoCard5Coupon(coupon, order);
			}
			List<Guid> applicableManualConditions = iikoCard5Info.ApplicableManualConditions;
			if (applicableManualConditions != null)
			{
				PluginContextEx.Log.Info("Change order applied iikoCard5 manual conditions");
				editSession.ChangeOrderAppliedIikoCard5ManualConditions(applicableManualConditions.ToList<Guid>(), order);
			}
		}

		/// <summary>
		/// Prints the given cooking items for non-delivery orders when autoServicePrint is true,
		/// and returns the order read again after printing. Delivery orders and disabled printing
		/// return the input order unchanged. Argument errors throw, but a printing failure is
		/// logged and swallowed, and the order is returned as it was, so a print error does not
		/// propagate to the caller.
		/// </summary>
		private T PrintOrderItems<T>(IOperationService operationService, ICredentials credentials, T order, IReadOnlyList<IOrderCookingItem> orderItems, bool autoServicePrint) where T : IOrder
		{
			if (operationService == null)
			{
				throw new ArgumentNullException("operationService");
			}
			if (credentials == null)
			{
				throw new ArgumentNullException("credentials");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (orderItems == null)
			{
				throw new ArgumentNullException("orderItems");
			}
			// An empty list is rejected as an argument error. Callers check for at least one item
			// before calling.
			if (orderItems.Count == 0)
			{
				throw new ArgumentException("Empty collection.", "orderItems");
			}

			// Delivery orders return before the autoServicePrint check, so they are never printed
			// here, whatever the flag.
			if (order is IDeliveryOrder)
			{
				return order;
			}
			if (!autoServicePrint)
			{
				PluginContextEx.Log.Debug(string.Format("Skip printing of order items [orderId: ${0}].", order.Id));
				return order;
			}
			try
			{
				PluginContextEx.Log.Debug(string.Format("Trying printing of order items [orderId: ${0}].", order.Id));
				operationService.PrintOrderItems(order, orderItems, credentials);
				PluginContextEx.Log.Debug(string.Format("Printing of order items finished successfully [orderId: ${0}].", order.Id));
			}
			catch (Exception e)
			{
				PluginContextEx.Log.Error(string.Format("Printing of order items failed [orderId: ${0}].", order.Id), e);
				// The order is not read again after a failed print, because its state is assumed
				// unchanged by the failed call.
				return order;
			}
			return (T)(object)operationService.GetOrderById(order.Id);
		}

		/// <summary>
		/// Records the delivery order and all of its details in the edit session and returns the
		/// stub. Only a RegularCustomer is looked up or created as a client. For an
		/// AnonymousCustomer only the name is stored on the delivery, at the end. Without a Guests
		/// block, the guest count defaults to one and splitting between persons stays off.
		/// </summary>
		private INewDeliveryOrderStub Convert(ConvertContext context, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrderRequest orderDto, AddressConvertResult addressConvertResult, IOrderType orderType, IList<INewPaymentItemStub> paymentsToProcessPrepay)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (orderDto == null)
			{
				throw new ArgumentNullException("orderDto");
			}
			if (orderType == null)
			{
				throw new ArgumentNullException("orderType");
			}
			// With no delivery point, frontAddressDto is null and the delivery is created without
			// an address. The same null produces null coordinates further down.
			AddressDto frontAddressDto = (addressConvertResult != null) ? OrderConverter.Convert(addressConvertResult.Address) : null;
			CustomerData customerData;
			global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RegularCustomer regularCustomer = orderDto.Customer as global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RegularCustomer;
			if (regularCustomer == null)
			{
				customerData = null;
			}
			else
			{
				// The converted address is passed on, so a new client is created with it and an
				// existing client gets it added or made main in UpdateClient.
				customerData = FindOrCreateCustomer(context, regularCustomer, orderDto.Phone, (addressConvertResult != null) ? addressConvertResult.Address : null);
			}
			int guestsCount = 1;
			bool isSplitBetweenPersons = false;
			if (orderDto.Guests != null)
			{
				guestsCount = orderDto.Guests.Count;
				isSplitBetweenPersons = orderDto.Guests.IsSplitBetweenPersons;
			}
			Guid? operatorId = orderDto.OperatorId;
			// The creator is resolved only when OperatorId is given; otherwise null is passed as
			// createdBy.
			IUser createdBy = (operatorId != null) ? PluginContext.Operations.TryGetUserById(operatorId.Value) : null;
			// One timestamp serves as the creation time and, when Confirmed is set, as the confirm
			// time, so the two are identical.
			DateTime now = DateTime.Now;
			PluginContextEx.Log.Info(string.Format("hasIikoCardDiscounts={0}; ", orderDto.HasIikoCardDiscounts) + string.Format("DeliveryDuration={0}; ", orderDto.DeliveryDuration) + "DeliveryZone=" + orderDto.DeliveryZone + "; " + string.Format("CompleteBefore={0}; ", orderDto.CompleteBefore));
			PluginContextEx.Log.Info(string.Format("CreateDeliveryOrder streetId: {0}", (frontAddressDto != null) ? new Guid?(frontAddressDto.StreetId) : null));
			int? deliveryDuration = orderDto.DeliveryDuration;
			TimeSpan? deliveryDurationSpan;
			// A duration of 45 minutes becomes the TimeSpan 00:45:00, and a missing duration stays
			// null. A non-null duration also triggers fixed restrictions below.
			if (deliveryDuration == null)
			{
				deliveryDurationSpan = null;
			}
			else
			{
				deliveryDurationSpan = TimeSpan.FromMinutes(deliveryDuration.GetValueOrDefault());
			}

			INewDeliveryOrderStub createdOrderStub;

			// CompleteBefore goes to CreateDeliveryOrder and is also used as the pricing time in
			// AddChangesInEditSession.
			createdOrderStub = context.EditSession.CreateDeliveryOrder(orderDto.Id, orderDto.DeliveryId, null, now, orderDto.Phone, frontAddressDto, orderDto.CompleteBefore, orderType, (customerData != null) ? customerData.Customer : null, createdBy, deliveryDurationSpan, null, false, orderDto.HasIikoCardDiscounts, orderDto.PhoneExtension);

			// The guest name comes from the found or created client, and it is null for anonymous
			// customers. DeliveryId reaches ChangePriceCategory only for its log message.
			AddChangesInEditSession(context, orderDto, createdOrderStub, orderDto.CompleteBefore, paymentsToProcessPrepay, (customerData != null) ? customerData.CustomerName : null, guestsCount, orderType, null, orderDto.ExternalNumber, orderDto.PriceCategoryId, 
	orderDto.DeliveryId);

			context.EditSession.ChangeDeliverySplitBetweenPersons(isSplitBetweenPersons, createdOrderStub);
			context.EditSession.ChangeDeliveryComment(orderDto.Comment, createdOrderStub);
			// Latitude and longitude come from the converted address, and both are null when there
			// is no address.
			context.EditSession.ChangeDeliveryLocation((addressConvertResult != null) ? addressConvertResult.Address.Latitude : null, (addressConvertResult != null) ? addressConvertResult.Address.Longitude : null, createdOrderStub);
			if (!string.IsNullOrEmpty(orderDto.DeliveryZone))
			{
				context.EditSession.ChangeDeliveryZone(orderDto.DeliveryZone, createdOrderStub);
			}
			// Fixed restrictions are turned on when either a zone or a duration was supplied. For
			// example, a duration of 30 with no zone still sets them, while neither value leaves
			// them as created.
			if (!string.IsNullOrEmpty(orderDto.DeliveryZone) || orderDto.DeliveryDuration != null)
			{
				context.EditSession.ChangeDeliveryFixedRestrictions(true, createdOrderStub);
			}
			if (orderDto.Confirmed)
			{
				context.EditSession.ChangeDeliveryConfirmTime(now, createdOrderStub);
			}
			if (orderDto.MarketingSourceId != null)
			{
				IMarketingSource frontMarketingSource = CashServerEntityHelper.GetMarketingSource(orderDto.MarketingSourceId.Value);
				context.EditSession.ChangeDeliveryMarketingSource(createdOrderStub, frontMarketingSource);
			}
			// For an anonymous customer no client stub exists, so the name given in the request is
			// stored directly on the delivery.
			if (orderDto.Customer is global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.AnonymousCustomer anonymousCustomer)
			{
				context.EditSession.ChangeDeliveryClientName(anonymousCustomer.Name, createdOrderStub);
			}
			return createdOrderStub;
		}

		/// <summary>
		/// Fills a new order stub for both banquet and delivery creation. The steps run in a fixed
		/// order. The guest is created before any item, so every item and combo belongs to it.
		/// Items are added before discounts, because selective discounts look up the position stubs
		/// that item creation registers in the context. External number, pricing time and estimated
		/// guest count are written every time, even when null; the other parts are written only
		/// when present.
		/// </summary>
		private void AddChangesInEditSession(ConvertContext context, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderBase transportOrder, INewOrderStub frontOrder, DateTime? pricingTime, IList<INewPaymentItemStub> paymentsToProcessPrepay, string guestName = null, int guestsCount = 1, IOrderType orderType = null, string tabName = null, string externalNumber = null, Guid? priceCategoryId = default(Guid?), Guid? id = default(Guid?))
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (transportOrder == null)
			{
				throw new ArgumentNullException("transportOrder");
			}
			if (frontOrder == null)
			{
				throw new ArgumentNullException("frontOrder");
			}
			if (orderType != null)
			{
				context.EditSession.SetOrderType(orderType, frontOrder);
			}
			if (!string.IsNullOrWhiteSpace(transportOrder.SourceKey))
			{
				context.EditSession.ChangeOrderOriginName(transportOrder.SourceKey, frontOrder);
			}
			context.EditSession.ChangeOrderExternalNumber(externalNumber, frontOrder);
			context.EditSession.ChangeOrderPricingTime(pricingTime, frontOrder);
			// This is the estimated guest count. Only one guest entry is actually added to the
			// order below.
			context.EditSession.ChangeEstimatedOrderGuestsCount(guestsCount, frontOrder);
			// Every item and combo of the request is attached to this single guest, whose name may
			// be null.
			INewOrderGuestItemStub guest = context.EditSession.AddOrderGuest(guestName, frontOrder);
			// The price category is applied before the items are added.
			if (priceCategoryId != null)
			{
				this.ChangePriceCategory(frontOrder, context.EditSession, priceCategoryId.Value, orderType, id);
			}
			// transportOrder.Items must not be null; AddOrderItemsAndCombos throws
			// ArgumentNullException for null items, while null combos are accepted.
			AddOrderItemsAndCombos(transportOrder.Items, transportOrder.Combos, frontOrder, guest, context);
			if (transportOrder.Payments != null)
			{
				// Prepay payment stubs created here go into paymentsToProcessPrepay for processing
				// after submit.
				AddPaymentsToEditSession(context.EditSession, frontOrder, transportOrder.Payments, paymentsToProcessPrepay);
			}
			if (transportOrder.DiscountsInfo != null)
			{
				// This must come after the items, so that the selective position ids in the
				// discounts can be found among the stubs registered in the context.
				AddOrderDiscounts(context, transportOrder.DiscountsInfo, frontOrder);
			}
			if (transportOrder.IikoCard5Info != null)
			{
				AddIikoCard5Info(context.EditSession, transportOrder.IikoCard5Info, frontOrder);
			}
			if (!string.IsNullOrWhiteSpace(tabName))
			{
				context.EditSession.MarkOrderAsTab(tabName, frontOrder);
			}
			// Entries are added in request order, and each one keeps its IsPublic flag through
			// ExternalDataItem.
			if (transportOrder.ExternalData != null && transportOrder.ExternalData.Any<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.ExternalData>())
			{
				foreach (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.ExternalData externalData in transportOrder.ExternalData)
				{
					ExternalDataItem value = new ExternalDataItem(externalData.Value, externalData.IsPublic);
					context.EditSession.AddOrderExternalData(externalData.Key, value, frontOrder);
				}
			}
			global::iikoTransport.OrdersService.Contracts.Front.Common.ChequeAdditionalInfo chequeAdditionalInfo = transportOrder.ChequeAdditionalInfo;
			if (chequeAdditionalInfo != null)
			{
				// All four fields are copied from the transport object as they are, nulls
				// included.
				ChequeAdditionalInfo info = new ChequeAdditionalInfo(chequeAdditionalInfo.NeedReceipt, chequeAdditionalInfo.Phone, chequeAdditionalInfo.Email, chequeAdditionalInfo.SettlementPlace);
				context.EditSession.SetChequeAdditionalInfo(info, frontOrder);
			}
		}

		/// <summary>
		/// Applies the price category only when it exists and allows manual application. An unknown
		/// id does nothing. A category that cannot be applied manually is only logged as a warning,
		/// and order creation continues without it. The id argument is used only in the success
		/// log.
		/// </summary>
		private void ChangePriceCategory(INewOrderStub frontOrder, IEditSession editSession, Guid priceCategoryId, IOrderType orderType, Guid? id)
		{
			IPriceCategory priceCategory = null;
			priceCategory = PluginContext.Operations.TryGetPriceCategoryById(priceCategoryId);

			if (priceCategory != null)
			{

				if (priceCategory.CanApplyManually)
				{
					editSession.ChangePriceCategory(priceCategory, frontOrder);
					PluginContext.Log.Info($"Price category of the order id = {id} changed to {priceCategory.Name}[{priceCategory.Id}]");
				}
				else
				{
					PluginContext.Log.Warn($"Price category {priceCategory.Name}[{priceCategory.Id}] cannot be set manually (change setting of this price category)");
				}
			}
		}

		/// <summary>
		/// Needs at least one discount in the list, or a card with a non-blank track; otherwise it
		/// throws OrderValidationException with InvalidDiscountItem. Listed discounts are added
		/// before the card discount.
		/// </summary>
		public void AddOrderDiscounts(ConvertContext context, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.DiscountsInfo discountsInfo, IOrderStub frontOrder)
		{
			if (frontOrder == null)
			{
				throw new ArgumentNullException("frontOrder");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			// For example, empty Discounts with a whitespace-only track fails. Empty Discounts
			// with track "123" passes, and only the card is applied.
			if ((discountsInfo.Discounts == null || discountsInfo.Discounts.Length == 0) && (discountsInfo.Card == null || discountsInfo.Card.Track.IsNullOrWhiteSpace()))
			{
				throw new OrderValidationException(context.OrderId, ErrorCode.InvalidDiscountItem, "DiscountsInfo should have discounts or slip specified.", TransportLocalResources.InvalidDiscountItem, null);
			}
			if (discountsInfo.Discounts != null)
			{
				OrderConverter.AddDiscounts(discountsInfo.Discounts, frontOrder, context);
			}
			if (discountsInfo.Card != null)
			{
				OrderConverter.AddDiscountByCard(discountsInfo.Card, frontOrder, context);
			}
		}

		/// <summary>
		/// Adds items and combos for one guest and returns the stubs of newly created cooking
		/// items. Items that carry ComboItemInformation are held back and added only as parts of
		/// their combo; the rest are added directly. When combos is null, the held-back combo items
		/// are never added. For delivery orders, auto additions are requested once all items exist.
		/// </summary>
		public INewOrderCookingItemStub[] AddOrderItemsAndCombos(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem[] transportOrderItems, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Combo[] transportCombos, IOrderStub order, IOrderGuestItemStub guest, ConvertContext context)
		{
			if (transportOrderItems == null)
			{
				throw new ArgumentNullException("transportOrderItems");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (guest == null)
			{
				throw new ArgumentNullException("guest");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			List<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem> itemsInCombos;
			List<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem> regularItems;
			// Split puts items that satisfy the predicate, meaning those with combo information,
			// into itemsInCombos and all others into regularItems.
			transportOrderItems.Split((global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem i) => i.ComboItemInformation != null, out itemsInCombos, out regularItems);
			// The capacity equals the input count because each input item produces at most one
			// stub.
			List<INewOrderCookingItemStub> createdItems = new List<INewOrderCookingItemStub>(transportOrderItems.Length);
			foreach (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem regularItem in regularItems)
			{
				createdItems.Add(OrderConverter.AddOrderItem(regularItem, order, guest, context));
			}
			if (transportCombos != null)
			{
				foreach (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Combo combo in transportCombos)
				{
					Dictionary<ComboGroupIdAndName, IOrderCookingItemStub> addedItemsAlong = OrderConverter.AddComboItems(order, guest, context, itemsInCombos, combo);
					// The dictionary values are typed as IOrderCookingItemStub, so OfType keeps
					// only those that are also new cooking item stubs.
					createdItems.AddRange(addedItemsAlong.Values.OfType<INewOrderCookingItemStub>());
				}
			}
			IDeliveryOrderStub deliveryOrderStub = order as IDeliveryOrderStub;
			if (deliveryOrderStub != null)
			{
				// This runs after every item and combo has been added. It is skipped for stubs
				// that are not delivery orders.
				context.EditSession.AddDeliveryAutoAddition(deliveryOrderStub);
			}
			return createdItems.ToArray();
		}

		/// <summary>
		/// Selects the combo items whose ComboId matches this combo, creates each one as an order
		/// item, and registers the combo with them keyed by group id and group name. A missing
		/// group name becomes an empty string in the key. Two items of the same combo in the same
		/// group have the same key, so ToDictionary throws ArgumentException.
		/// </summary>
		private static Dictionary<ComboGroupIdAndName, IOrderCookingItemStub> AddComboItems(IOrderStub order, IOrderGuestItemStub guest, ConvertContext context, List<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem> itemsInCombos, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Combo combo)
		{
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (guest == null)
			{
				throw new ArgumentNullException("guest");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (itemsInCombos == null)
			{
				throw new ArgumentNullException("itemsInCombos");
			}
			if (combo == null)
			{
				throw new ArgumentNullException("combo");
			}
			// Each item is created while the dictionary is being built, so items are added to the
			// order before AddOrderCombo links them.
			Dictionary<ComboGroupIdAndName, IOrderCookingItemStub> comboItems = itemsInCombos.Where((global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem i) => i.ComboItemInformation.ComboId == combo.Id).ToArray<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem>()
				.ToDictionary((global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem i) => new ComboGroupIdAndName(i.ComboItemInformation.ComboGroupId, i.ComboItemInformation.ComboGroupName ?? string.Empty), (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem i) => (IOrderCookingItemStub)OrderConverter.AddOrderItem(i, order, guest, context));
			// The combo's size is resolved from SizeId, separately from the sizes of its items.
			IProductSize productSize = CashServerEntityHelper.GetProductSize(combo.SizeId);
			context.EditSession.AddOrderCombo(combo.Id, combo.Name, combo.Amount, combo.Price, combo.SourceId, combo.ProgramId, comboItems, order, guest, productSize);
			return comboItems;
		}

		/// <summary>
		/// Dispatches on the concrete item class. ProductOrderItem and CompoundOrderItem are
		/// supported; any other class throws InvalidOperationException naming the type.
		/// </summary>
		private static INewOrderCookingItemStub AddOrderItem(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.OrderItem orderItemDto, IOrderStub order, IOrderGuestItemStub guest, ConvertContext context)
		{
			if (orderItemDto == null)
			{
				throw new ArgumentNullException("orderItemDto");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (guest == null)
			{
				throw new ArgumentNullException("guest");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.ProductOrderItem productOrderItemDto = orderItemDto as global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.ProductOrderItem;
			if (productOrderItemDto != null)
			{
				return OrderConverter.AddProductOrderItem(productOrderItemDto, order, guest, context);
			}
			global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CompoundOrderItem compoundOrderItemDto = orderItemDto as global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CompoundOrderItem;
			if (compoundOrderItemDto != null)
			{
				return OrderConverter.AddCompoundOrderItem(compoundOrderItemDto, order, guest, context);
			}
			throw new InvalidOperationException(string.Format("Unexpected orderItemDto with type {0}.", orderItemDto.GetType()));
		}

		/// <summary>
		/// Adds one product line with course Undefined and the price from the request. A supplied
		/// PositionId becomes the stub id and is registered in the context so selective discounts
		/// can target it. Without one a new Guid is used, and the item cannot be selected by
		/// position. The comment and modifiers come after creation because both need the item stub.
		/// </summary>
		private static INewOrderProductItemStub AddProductOrderItem(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.ProductOrderItem productOrderItemDto, IOrderStub order, IOrderGuestItemStub guest, ConvertContext context)
		{
			if (productOrderItemDto == null)
			{
				throw new ArgumentNullException("productOrderItemDto");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (guest == null)
			{
				throw new ArgumentNullException("guest");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}

			IProduct product = CashServerEntityHelper.GetProduct(productOrderItemDto.ProductId);
			IProductSize productSize = CashServerEntityHelper.GetProductSize(productOrderItemDto.ProductSizeId);
			// The same PositionId given here as the stub id is used below as the context key, so a
			// discount position id maps to exactly this item.
			INewOrderProductItemStub item = context.EditSession.AddOrderProductItem((productOrderItemDto.PositionId != null) ? productOrderItemDto.PositionId.GetValueOrDefault() : Guid.NewGuid(), productOrderItemDto.Amount, product, order, guest, productSize, OrderItemCourse.Undefined, productOrderItemDto.Price);
			if (productOrderItemDto.PositionId != null)
			{
				context.AddProductStub(productOrderItemDto.PositionId.Value, item);
			}
			if (productOrderItemDto.Comment != null)
			{
				// The log writes "null" for an item without a PositionId.
				PluginContextEx.Log.Info("ChangeOrderItemComment " + ((productOrderItemDto.PositionId != null ? productOrderItemDto.PositionId.GetValueOrDefault().ToString() : null) ?? "null") + " to " + productOrderItemDto.Comment);
				context.EditSession.ChangeOrderItemComment(productOrderItemDto.Comment, order, item);
			}
			if (productOrderItemDto.Modifiers != null)
			{
				// Modifiers are added in list order, and each is attached to this item.
				productOrderItemDto.Modifiers.ForEach(delegate (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Modifier modifier)
				{
					OrderConverter.AddProductModifier(modifier, order, item, context);
				});
			}
			return item;
		}

		/// <summary>
		/// Adds one modifier to a product item. Its PositionId, if given, is registered in the
		/// context for selective discounts. The amount is cast to int, which truncates toward zero,
		/// so 2.7 becomes 2.
		/// </summary>
		private static void AddProductModifier(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Modifier modifierDto, IOrderStub order, IOrderProductItemStub item, ConvertContext context)
		{
			if (modifierDto == null)
			{
				throw new ArgumentNullException("modifierDto");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			IProduct product = CashServerEntityHelper.GetProduct(modifierDto.ProductId);
			IProductGroup productGroup = CashServerEntityHelper.GetProductGroup(modifierDto.ProductGroupId);
			// The cast drops any fractional part, so 1.9 becomes 1 and 0.5 becomes 0.
			int amount = (int)modifierDto.Amount;

			INewOrderModifierItemStub stub;
			stub = context.EditSession.AddOrderModifierItem(((modifierDto.PositionId != null) ? modifierDto.PositionId.GetValueOrDefault() : Guid.NewGuid()), amount, product, productGroup, order, item, null, modifierDto.Price);

			if (modifierDto.PositionId != null)
			{
				context.AddModifierStub(modifierDto.PositionId.Value, stub);
			}
		}

		/// <summary>
		/// Builds a compound item from a primary component and an optional secondary component. The
		/// compound is created from the primary product, and then the components, the common
		/// modifiers and the component modifiers are added; amount and comment are set last.
		/// Position ids of both components are registered so selective discounts can find them.
		/// </summary>
		private static INewOrderCompoundItemStub AddCompoundOrderItem(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CompoundOrderItem compoundOrderItemDto, IOrderStub order, IOrderGuestItemStub guest, ConvertContext context)
		{
			if (compoundOrderItemDto == null)
			{
				throw new ArgumentNullException("compoundOrderItemDto");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (guest == null)
			{
				throw new ArgumentNullException("guest");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}

			IProduct product = CashServerEntityHelper.GetProduct(compoundOrderItemDto.PrimaryComponent.ProductId);
			IProductSize productSize = CashServerEntityHelper.GetProductSize(compoundOrderItemDto.ProductSizeId);
			// The compound is created with the primary component's product and the compound's own
			// size; its amount is set only at the end.
			INewOrderCompoundItemStub compound = context.EditSession.AddOrderCompoundItem(product, order, guest, productSize, OrderItemCourse.Undefined);
			INewOrderCompoundItemComponentStub primaryComponent = context.EditSession.AddPrimaryComponent((compoundOrderItemDto.PrimaryComponent.PositionId != null) ? compoundOrderItemDto.PrimaryComponent.PositionId.GetValueOrDefault() : Guid.NewGuid(), product, order, compound, compoundOrderItemDto.PrimaryComponent.Price);
			if (compoundOrderItemDto.PrimaryComponent.PositionId != null)
			{
				context.AddCompoundComponentStub(compoundOrderItemDto.PrimaryComponent.PositionId.Value, primaryComponent);
			}
			if (compoundOrderItemDto.CommonModifiers != null)
			{
				compoundOrderItemDto.CommonModifiers.ForEach(delegate (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Modifier modifier)
				{
					// Common modifiers are attached to the compound as a whole, not to either
					// component.
					OrderConverter.AddCompoundModifier(modifier, order, compound, context);
				});
			}
			if (compoundOrderItemDto.PrimaryComponent.Modifiers != null)
			{
				compoundOrderItemDto.PrimaryComponent.Modifiers.ForEach(delegate (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Modifier modifier)
				{
					OrderConverter.AddCompoundComponentModifier(modifier, order, primaryComponent, context);
				});
			}
			if (compoundOrderItemDto.SecondaryComponent != null)
			{
				IProduct secondaryProduct = CashServerEntityHelper.GetProduct(compoundOrderItemDto.SecondaryComponent.ProductId);
				// The secondary component takes its own product and price. A null secondary
				// component leaves a compound with only the primary.
				INewOrderCompoundItemComponentStub secondaryComponent = context.EditSession.AddSecondaryComponent((compoundOrderItemDto.SecondaryComponent.PositionId != null) ? compoundOrderItemDto.SecondaryComponent.PositionId.GetValueOrDefault() : Guid.NewGuid(), secondaryProduct, order, compound, compoundOrderItemDto.SecondaryComponent.Price);
				if (compoundOrderItemDto.SecondaryComponent.Modifiers != null)
				{
					compoundOrderItemDto.SecondaryComponent.Modifiers.ForEach(delegate (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Modifier modifier)
					{
						OrderConverter.AddCompoundComponentModifier(modifier, order, secondaryComponent, context);
					});
				}
				if (compoundOrderItemDto.SecondaryComponent.PositionId != null)
				{
					context.AddCompoundComponentStub(compoundOrderItemDto.SecondaryComponent.PositionId.Value, secondaryComponent);
				}
			}
			// The amount from the request is applied only after the components are in place.
			context.EditSession.ChangeOrderCookingItemAmount(compoundOrderItemDto.Amount, compound, order);
			if (compoundOrderItemDto.Comment != null)
			{
				context.EditSession.ChangeOrderItemComment(compoundOrderItemDto.Comment, order, compound);
			}
			return compound;
		}
		/// <summary>
		/// Adds a modifier that belongs to the compound as a whole. The amount is truncated to int,
		/// and the PositionId is registered as in AddProductModifier.
		/// </summary>
		private static void AddCompoundModifier(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Modifier modifierDto, IOrderStub order, IOrderCompoundItemStub compound, ConvertContext context)
		{
			if (modifierDto == null)
			{
				throw new ArgumentNullException("modifierDto");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (compound == null)
			{
				throw new ArgumentNullException("compound");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			IProduct product = CashServerEntityHelper.GetProduct(modifierDto.ProductId);
			IProductGroup productGroup = CashServerEntityHelper.GetProductGroup(modifierDto.ProductGroupId);
			int amount = (int)modifierDto.Amount;

			INewOrderModifierItemStub stub;
			stub = context.EditSession.AddOrderModifierItem(((modifierDto.PositionId != null) ? modifierDto.PositionId.GetValueOrDefault() : Guid.NewGuid()), amount, product, productGroup, order, compound, null, modifierDto.Price);

			if (modifierDto.PositionId != null)
			{
				context.AddModifierStub(modifierDto.PositionId.Value, stub);
			}
		}

		/// <summary>
		/// Adds a modifier to a single compound component, primary or secondary, with the same int
		/// truncation and position registration as the other modifier methods.
		/// </summary>
		private static void AddCompoundComponentModifier(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Modifier modifierDto, IOrderStub order, IOrderCompoundItemComponentStub component, ConvertContext context)
		{
			if (modifierDto == null)
			{
				throw new ArgumentNullException("modifierDto");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (component == null)
			{
				throw new ArgumentNullException("component");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}

			IProduct product = CashServerEntityHelper.GetProduct(modifierDto.ProductId);
			IProductGroup productGroup = CashServerEntityHelper.GetProductGroup(modifierDto.ProductGroupId);
			int amount = (int)modifierDto.Amount;

			INewOrderModifierItemStub stub;
			stub = context.EditSession.AddOrderModifierItem(((modifierDto.PositionId != null) ? modifierDto.PositionId.GetValueOrDefault() : Guid.NewGuid()), amount, product, productGroup, order, component, null, modifierDto.Price);

			if (modifierDto.PositionId != null)
			{
				context.AddModifierStub(modifierDto.PositionId.Value, stub);
			}
		}

		/// <summary>
		/// Picks additional data by payment type kind first and then by the payment's concrete
		/// class. Cash requires a cash class and yields null. Card requires a card class and always
		/// yields card data, even when every field is null. Any other kind is decided by class: one
		/// class needs typed additional data converted with search scope and credential,
		/// ExternalPayment yields custom data only when it has some, and any other class throws.
		/// </summary>
		private static IPaymentItemAdditionalData RetrievePaymentItemAdditionalData(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Payment payment, IPaymentType paymentType)
		{
			if (paymentType == null)
			{
				throw new ArgumentNullException("paymentType");
			}
			if (payment == null)
			{
				throw new ArgumentNullException("payment");
			}
			// For example, a cash type paired with a CardPayment throws ArgumentException here
			// instead of being accepted as cash.
			if (paymentType.Kind == PaymentTypeKind.Cash)
			{
				if (payment is global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CashPayment || payment is global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CashTipsPayment)
				{
					return null;
				}
				throw new ArgumentException("Payment of cash payment type must have type=CashPayment or type=CashTipsPayment, but has type=" + payment.GetType().Name + ".");
			}
			else if (paymentType.Kind == PaymentTypeKind.Card)
			{
				string number = null;
				string customData = null;
				string cardType = null;
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CardPayment cardPayment = payment as global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CardPayment;
				if (cardPayment != null)
				{
					number = cardPayment.Number;
					customData = cardPayment.CustomData;
					cardType = cardPayment.CardType;
				}
				else
				{
					global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CardTipsPayment cardTipsPayment = payment as global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.CardTipsPayment;
					if (cardTipsPayment == null)
					{
						throw new ArgumentException("Payment of card payment type must have type=CardPaymentor type=CardTipsPayment, but has type=" + payment.GetType().Name + ".");
					}
					number = cardTipsPayment.Number;
					customData = cardTipsPayment.CustomData;
					cardType = cardTipsPayment.CardType;
				}
				// The card details are logged only when at least one of them is present.
				if (number != null || customData != null || cardType != null)
				{
					PluginContextEx.Log.Info("Add card payment additionalData: [number]: " + number + ", [customData]: " + customData + ", [cardType]: " + cardType);
				}
				return new CardPaymentItemAdditionalData(number, customData, cardType);
			}
			else
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.IikoCardPayment iikoCardPayment = payment as global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.IikoCardPayment;
				if (iikoCardPayment != null)
				{
					// When the additional data is missing or of another class, the as-cast yields
					// null and an ArgumentException is thrown.
					global::iikoTransport.OrdersService.Contracts.Front.Common.IikoCardPaymentAdditionalData iikoCardPaymentAdditionalData = iikoCardPayment.PaymentAdditionalData as global::iikoTransport.OrdersService.Contracts.Front.Common.IikoCardPaymentAdditionalData;
					if (iikoCardPaymentAdditionalData == null)
					{
						throw new ArgumentException("Additional data of Card payment type must have type=IikoCardPaymentAdditionalData.");
					}
					return new IikoCard51PaymentItemAdditionalData
					{
						SearchScope = PaymentProccessing.ConvertSearchScope(iikoCardPaymentAdditionalData.SearchScope),
						Credential = iikoCardPaymentAdditionalData.Credential
					};
				}
				else
				{
					global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.ExternalPayment externalPayment = payment as global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.ExternalPayment;
					if (externalPayment != null)
					{
						// An external payment with no additional data is valid and yields null.
						if (externalPayment.PaymentAdditionalData != null)
						{
							global::iikoTransport.OrdersService.Contracts.Front.Common.ExternalPaymentAdditionalData externalPaymentAdditionalData = externalPayment.PaymentAdditionalData as global::iikoTransport.OrdersService.Contracts.Front.Common.ExternalPaymentAdditionalData;
							if (externalPaymentAdditionalData == null)
							{
								throw new ArgumentException("Additional data of External payment type must have type=ExternalPaymentItemAdditionalData.");
							}
							return new ExternalPaymentItemAdditionalData
							{
								CustomData = externalPaymentAdditionalData.CustomData
							};
						}
						else
						{
							return null;
						}
					}
					else
					{
						// The exception reports the kind, although the class is what failed to
						// match. For example, a non-cash, non-card kind paired with a CashPayment
						// ends up here.
						throw new InvalidEnumArgumentException("paymentType", (int)paymentType.Kind, typeof(PaymentTypeKind));
					}
				}
			}
		}

		/// <summary>
		/// Finds the first discount card whose CardNumber equals the track, using case-sensitive
		/// string equality. If none matches, it throws OrderValidationException with
		/// DiscountCardNotFound. The track from the request, not the found card's number, is what
		/// the session receives.
		/// </summary>
		private static void AddDiscountByCard(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.DiscountCard discountCard, IOrderStub order, ConvertContext context)
		{
			if (discountCard == null)
			{
				throw new ArgumentNullException("discountCard");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			// All discount cards are fetched and scanned in sequence on each call.
			IDiscountCard foundDiscountCard = (from dc in PluginContext.Operations.GetDiscountCards()
											   where dc.CardNumber == discountCard.Track
											   select dc).FirstOrDefault<IDiscountCard>();
			if (foundDiscountCard == null)
			{
				throw new OrderValidationException(context.OrderId, ErrorCode.DiscountCardNotFound, "Discount card not found by slip " + discountCard.Track + ".", TransportLocalResources.DiscountCardNotFound, null);
			}
			PluginContextEx.Log.Info("Add discount by card number: Track=" + discountCard.Track + ", CardNumber=" + foundDiscountCard.CardNumber);
			context.EditSession.AddDiscountByCardNumber(discountCard.Track, order, foundDiscountCard);
		}

		/// <summary>
		/// Splits the discounts by class and passes each group to its own handler. Entries of any
		/// other class are ignored.
		/// </summary>
		private static void AddDiscounts(IReadOnlyCollection<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Discount> discounts, IOrderStub order, ConvertContext context)
		{
			if (discounts == null)
			{
				throw new ArgumentNullException("discounts");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			OrderConverter.AddRmsDiscounts(discounts.OfType<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount>().ToArray<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount>(), order, context);
			OrderConverter.AddIikoCardDiscounts(discounts.OfType<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.IikoCardDiscount>().ToArray<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.IikoCardDiscount>(), order, context);
		}

		/// <summary>
		/// Groups entries by DiscountTypeId and adds one discount per type. For example, two
		/// entries of type A and one of type B produce two discounts. Whether the type uses a
		/// flexible sum decides which handler runs. An empty array returns before any lookup.
		/// </summary>
		private static void AddRmsDiscounts(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount[] discounts, IOrderStub order, ConvertContext context)
		{
			if (discounts == null)
			{
				throw new ArgumentNullException("discounts");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (!discounts.Any<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount>())
			{
				return;
			}
			foreach (IGrouping<Guid, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount> discountsGroup in (from di in discounts
																																				 group di by di.DiscountTypeId).ToArray<IGrouping<Guid, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount>>())
			{
				IDiscountType discountType = CashServerEntityHelper.GetDiscountType(discountsGroup.Key);
				if (discountType.DiscountByFlexibleSum)
				{
					OrderConverter.AddRmsDiscountByFlexibleSum(order, context, discountType, discountsGroup);
				}
				else
				{
					OrderConverter.AddRmsDiscountByInflexibleSum(order, context, discountType, discountsGroup);
				}
			}
		}

		/// <summary>
		/// Adds a fixed discount of the group's type. The total of the entry sums is computed only
		/// for logging, because AddDiscount takes no sum. When the type can be applied selectively,
		/// the positions from all entries in the group are merged, and ids not registered in the
		/// context are skipped. If nothing matches, ChangeSelectiveDiscount is not called.
		/// </summary>
		private static void AddRmsDiscountByInflexibleSum(IOrderStub order, ConvertContext context, IDiscountType discountType, IGrouping<Guid, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount> discountsGroup)
		{
			decimal discountTotalSum = discountsGroup.Sum((global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount dg) => dg.Sum);
			PluginContextEx.Log.Info(string.Format("Add Rms discount: type={0}, total sum={1}", discountType.Name, discountTotalSum));
			context.EditSession.AddDiscount(discountType, order);
			if (discountType.CanApplySelectively)
			{
				PluginContextEx.Log.Info(string.Format("discountType.CanApplySelectively={0}", discountType.CanApplySelectively));
				List<IOrderProductItemStub> products = new List<IOrderProductItemStub>();
				List<IOrderModifierItemStub> modifiers = new List<IOrderModifierItemStub>();
				List<IOrderCompoundItemComponentStub> compoundComponents = new List<IOrderCompoundItemComponentStub>();
				foreach (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount discount in discountsGroup)
				{
					if (discount.SelectivePositions != null)
					{
						// Matching is done against the three maps filled while items, modifiers
						// and compound components were created, keyed by their position ids.
						List<IOrderProductItemStub> selectedProducts = (from product in context.ProductsStub
																		where discount.SelectivePositions.Contains(product.Key)
																		select product.Value).ToList<IOrderProductItemStub>();
						List<IOrderModifierItemStub> selectedModifiers = (from modifier in context.ModifiersStub
																		  where discount.SelectivePositions.Contains(modifier.Key)
																		  select modifier.Value).ToList<IOrderModifierItemStub>();
						List<IOrderCompoundItemComponentStub> selectedCompoundComponents = (from compound in context.CompoundComponentsStub
																							where discount.SelectivePositions.Contains(compound.Key)
																							select compound.Value).ToList<IOrderCompoundItemComponentStub>();
						products.AddRange(selectedProducts);
						modifiers.AddRange(selectedModifiers);
						compoundComponents.AddRange(selectedCompoundComponents);
					}
				}
				if (products.Any<IOrderProductItemStub>() || modifiers.Any<IOrderModifierItemStub>() || compoundComponents.Any<IOrderCompoundItemComponentStub>())
				{
					PluginContextEx.Log.Info("Change selective discount");
					context.EditSession.ChangeSelectiveDiscount(order, discountType, products, modifiers, compoundComponents);
				}
			}
		}

		/// <summary>
		/// Adds a flexible discount for the summed group total; for example, entries of 50 and 30
		/// give 80. When the type can be applied selectively, each matched position is paired with
		/// its own entry's sum, not with the total. An entry of 50 listing P1 and P2 therefore
		/// yields (P1, 50) and (P2, 50).
		/// </summary>
		private static void AddRmsDiscountByFlexibleSum(IOrderStub order, ConvertContext context, IDiscountType discountType, IGrouping<Guid, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount> discountsGroup)
		{
			decimal discountTotalSum = discountsGroup.Sum((global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount dg) => dg.Sum);
			PluginContextEx.Log.Info(string.Format("Add flexible sum Rms discount: type={0}, total sum={1}", discountType.Name, discountTotalSum));
			context.EditSession.AddFlexibleSumDiscount(discountTotalSum, discountType, order);
			if (discountType.CanApplySelectively)
			{
				PluginContextEx.Log.Info(string.Format("discountType.CanApplySelectively={0}", discountType.CanApplySelectively));
				List<ValueTuple<Guid, decimal>> positionSums = new List<ValueTuple<Guid, decimal>>();
				foreach (global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.RmsDiscount discount in discountsGroup)
				{
					if (discount.SelectivePositions != null)
					{
						List<ValueTuple<Guid, decimal>> selectedProducts = (from product in context.ProductsStub
																			where discount.SelectivePositions.Contains(product.Key)
																			select (product.Key, discount.Sum)).ToList<ValueTuple<Guid, decimal>>();
						List<ValueTuple<Guid, decimal>> selectedModifiers = (from modifier in context.ModifiersStub
																			 where discount.SelectivePositions.Contains(modifier.Key)
																			 select (modifier.Key, discount.Sum)).ToList<ValueTuple<Guid, decimal>>();
						List<ValueTuple<Guid, decimal>> selectedCompoundComponents = (from compound in context.CompoundComponentsStub
																					  where discount.SelectivePositions.Contains(compound.Key)
																					  select (compound.Key, discount.Sum)).ToList<ValueTuple<Guid, decimal>>();
						positionSums.AddRange(selectedProducts);
						positionSums.AddRange(selectedModifiers);
						positionSums.AddRange(selectedCompoundComponents);
					}
				}
				if (positionSums.Any<ValueTuple<Guid, decimal>>())
				{
					PluginContextEx.Log.Info("Change selective discount");
					context.EditSession.ChangeSelectiveDiscount(positionSums, order, discountType);
				}
			}
		}

		/// <summary>
		/// Turns each program entry into a CardLoyaltyDiscount that carries its campaign id, its
		/// name and one DiscountForOrderItem per position, and adds them all in one session call.
		/// The position ids are passed on as given and are not checked against the stubs in the
		/// context. An empty array returns without a call.
		/// </summary>
		private static void AddIikoCardDiscounts(global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.IikoCardDiscount[] discounts, IOrderStub order, ConvertContext context)
		{
			if (discounts == null)
			{
				throw new ArgumentNullException("discounts");
			}
			if (order == null)
			{
				throw new ArgumentNullException("order");
			}
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (!discounts.Any<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.IikoCardDiscount>())
			{
				return;
			}
			CardLoyaltyDiscount[] discountInfos = discounts.Select(discount =>
			{
				PluginContextEx.Log.Info(string.Format("Add iikoCard discount: programId={0}, programName={1}, discounts:", discount.ProgramId, discount.ProgramName));
				return new CardLoyaltyDiscount
				{
					MarketingCampaignId = discount.ProgramId,
					MarketingCampaignName = discount.ProgramName,
					Discounts = discount.DiscountItems.Select(discountItem =>
					{
						PluginContextEx.Log.Info(string.Format("DiscountItem: PositionId={0}, sum={1}, amount={2}", discountItem.PositionId, discountItem.Sum, discountItem.Amount));
						return new DiscountForOrderItem(discountItem.PositionId, discountItem.Sum, discountItem.Amount);
					}).ToArray<DiscountForOrderItem>()
				};
			}).ToArray<CardLoyaltyDiscount>();
			context.EditSession.AddCardLoyaltyDiscounts(discountInfos, order);
		}

		/// <summary>
		/// Creates a new client when no existing one was found, and otherwise queues updates to the
		/// existing client. Either way the returned stub goes into CustomerData.
		/// </summary>
		private IClientStub Convert(ConvertContext context, CustomerWrapper customer, IClient existingClient)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (customer == null)
			{
				throw new ArgumentNullException("customer");
			}
			if (existingClient == null)
			{
				return this.CreateClient(context, customer);
			}
			return this.UpdateClient(context, customer, existingClient);
		}

		/// <summary>
		/// Creates a client in the edit session from the wrapped customer. Phone and name are
		/// required, and a missing one throws OrderValidationException with its own error code. The
		/// phone becomes the only phone and is marked main. Email and address are added only when
		/// present, with the address as main at index 0. Surname, comment and gender are written
		/// even when null or default.
		/// </summary>
		private INewClientStub CreateClient(ConvertContext context, CustomerWrapper customer)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (customer == null)
			{
				throw new ArgumentNullException("customer");
			}
			if (customer.Phone.IsNullOrEmpty())
			{
				throw new OrderValidationException(context.OrderId, ErrorCode.CustomerPhoneNotSpecified, "Customer phone not specified.", TransportLocalResources.CustomerPhoneNotSpecified, null);
			}
			if (customer.Name.IsNullOrEmpty())
			{
				throw new OrderValidationException(context.OrderId, ErrorCode.CustomerNameNotSpecified, "Customer name not specified.", TransportLocalResources.CustomerNameNotSpecified, null);
			}

			PhoneDto phoneDto = new PhoneDto
			{
				PhoneValue = customer.Phone,
				IsMain = true
			};
			List<PhoneDto> phones = new List<PhoneDto>(1)
			{
				phoneDto
			};
			INewClientStub createdClient = context.EditSession.CreateClient(customer.Id, customer.Name, phones, null, customer.DateCreated);
			context.EditSession.ChangeClientSurname(customer.Surname, createdClient);
			context.EditSession.ChangeClientComment(customer.Comment, createdClient);
			if (!customer.Email.IsNullOrEmpty())
			{
				EmailDto emailDto = new EmailDto
				{
					EmailValue = customer.Email,
					IsMain = true
				};
				List<EmailDto> emailsDto = new List<EmailDto>(1)
				{
					emailDto
				};
				context.EditSession.ChangeClientEmails(emailsDto, createdClient);
			}
			// An address is stored only when it is present and IsValid returns true; otherwise the
			// client is created without addresses.
			if (customer.Address != null && customer.Address.IsValid())
			{
				AddressDto addressDto = OrderConverter.Convert(customer.Address);
				List<AddressDto> addressesDto = new List<AddressDto>(1)
				{
					addressDto
				};
				context.EditSession.ChangeClientAddresses(addressesDto, 0, createdClient);
			}
			if (customer.Birthdate != null)
			{
				context.EditSession.ChangeClientBirthDate(customer.Birthdate, createdClient);
			}
			if (customer.ReceivesNotifications != null)
			{
				context.EditSession.ChangeClientReceivesOrderStatusNotifications(customer.ReceivesNotifications.Value, createdClient);
			}
			context.EditSession.ChangeClientGender(customer.Gender, createdClient);
			return createdClient;
		}

		/// <summary>
		/// Queues changes to an existing client only where the request has a value that differs
		/// from the stored one. Empty strings, a null birthdate, a null notification flag and
		/// Gender.Any never clear or overwrite stored data. Phones and emails are rebuilt and sent
		/// in full whenever the request has one. The client is returned as the stub, since no new
		/// entity is created.
		/// </summary>
		private IClientStub UpdateClient(ConvertContext context, CustomerWrapper customerDto, IClient client)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (customerDto == null)
			{
				throw new ArgumentNullException("customerDto");
			}
			if (client == null)
			{
				throw new ArgumentNullException("client");
			}

			string name = customerDto.Name;
			string surname = customerDto.Surname;
			string customerComment = customerDto.Comment;
			Gender frontGender = customerDto.Gender;
			if (!name.IsNullOrEmpty() && name != client.Name)
			{
				context.EditSession.ChangeClientName(name, client);
			}
			if (!surname.IsNullOrEmpty() && surname != client.Surname)
			{
				context.EditSession.ChangeClientSurname(surname, client);
			}
			if (!customerComment.IsNullOrEmpty() && customerComment != client.Comment)
			{
				context.EditSession.ChangeClientComment(customerComment, client);
			}
			// Gender.Any counts as unspecified, so it never replaces a stored gender.
			if (frontGender != Gender.Any && frontGender != client.Gender)
			{
				context.EditSession.ChangeClientGender(frontGender, client);
			}
			if (customerDto.Birthdate != null)
			{
				DateTime? newBirthdate = customerDto.Birthdate;
				DateTime? clientBirthDate = client.BirthDate;
				// This comparison equals newBirthdate != clientBirthDate on nullables. For
				// example, a stored null and a new date differ, so the date is changed.
				if (!(newBirthdate.GetValueOrDefault() == clientBirthDate.GetValueOrDefault() && newBirthdate != null == (clientBirthDate != null)))
				{
					context.EditSession.ChangeClientBirthDate(customerDto.Birthdate, client);
				}
			}
			bool? receivesNotifications = customerDto.ReceivesNotifications;
			if (receivesNotifications != null)
			{
				bool receivesOrderStatusNotifications = receivesNotifications.GetValueOrDefault();
				if (receivesOrderStatusNotifications != client.ReceivesOrderStatusNotifications)
				{
					context.EditSession.ChangeClientReceivesOrderStatusNotifications(receivesOrderStatusNotifications, client);
				}
			}
			if (customerDto.Address != null && customerDto.Address.IsValid())
			{
				// The position of a stored address equal to the request address, field by field,
				// or -1 when none matches.
				int addressIndex = client.Addresses.IndexOf((IAddress address) => AddressesEqual(address, customerDto.Address));
				if (addressIndex == -1)
				{
					// A new address goes first and existing ones follow, with index 0 made main.
					// For example, stored [X, Y] plus new Z becomes [Z, X, Y], so the old
					// addresses shift up by one.
					List<AddressDto> addressesDto = client.Addresses.Select(new Func<IAddress, AddressDto>(OrderConverter.Convert)).StartWith(new AddressDto[]
					{
						OrderConverter.Convert(customerDto.Address)
					}).ToList<AddressDto>();
					context.EditSession.ChangeClientAddresses(addressesDto, 0, client);
				}
				else
				{
					int? mainAddressIndex = client.MainAddressIndex;
					// A matching address is made main when no main index is set or another index
					// is main. For example, a match at 1 with main 0 sets the main index to 1.
					if (!(mainAddressIndex.GetValueOrDefault() == addressIndex && mainAddressIndex != null))
					{
						context.EditSession.ChangeClientMainAddressIndex(addressIndex, client);
					}
				}
			}
			if (!customerDto.Phone.IsNullOrWhiteSpace())
			{
				// The list is rebuilt from stored phone values only. Only the matched or appended
				// phone is flagged main, and the full list is sent even when the phone already
				// existed.
				List<PhoneDto> phonesDto = client.Phones.Select((IPhone p) => new PhoneDto
				{
					PhoneValue = p.Value
				}).ToList<PhoneDto>();
				PhoneDto matchedPhoneDto = phonesDto.FirstOrDefault((PhoneDto p) => p.PhoneValue == customerDto.Phone);
				if (matchedPhoneDto != null)
				{
					matchedPhoneDto.IsMain = true;
				}
				else
				{
					phonesDto.Add(new PhoneDto
					{
						PhoneValue = customerDto.Phone,
						IsMain = true
					});
				}
				context.EditSession.ChangeClientPhones(phonesDto, client);
			}
			if (!customerDto.Email.IsNullOrEmpty())
			{
				// Stored emails keep their comments when the list is rebuilt. As with phones, only
				// the matched or appended email is flagged main, and the full list is sent.
				List<EmailDto> emailsDto = client.Emails.Select((IEmail e) => new EmailDto
				{
					EmailValue = e.Value,
					Comment = e.Comment
				}).ToList<EmailDto>();
				EmailDto matchedEmailDto = emailsDto.FirstOrDefault((EmailDto e) => e.EmailValue == customerDto.Email);
				if (matchedEmailDto != null)
				{
					matchedEmailDto.IsMain = true;
				}
				else
				{
					emailsDto.Add(new EmailDto
					{
						EmailValue = customerDto.Email,
						IsMain = true
					});
				}
				context.EditSession.ChangeClientEmails(emailsDto, client);
			}
			return client;
		}

		/// <summary>
		/// Copies every address field into an AddressDto. A missing region becomes Guid.Empty, but
		/// Street must be set because its Id is read directly. The IAddress overload below copies
		/// the same fields.
		/// </summary>
		public static AddressDto Convert(AddressWrapper address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			return new AddressDto
			{
				StreetId = address.Street.Id,
				House = address.House,
				Building = address.Building,
				Flat = address.Flat,
				Entrance = address.Entrance,
				Doorphone = address.Doorphone,
				Floor = address.Floor,
				Index = address.Index,
				ExternalCartographyId = address.ExternalCartographyId,
				AdditionalInfo = address.AdditionalInfo,
				RegionId = ((address.Region != null) ? address.Region.Id : Guid.Empty),
				Line1 = address.Line1
			};
		}

		/// <summary>
		/// Converts a stored client address back to an AddressDto with the same mapping as the
		/// wrapper overload. UpdateClient uses it to resend existing addresses.
		/// </summary>
		private static AddressDto Convert(IAddress address)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			return new AddressDto
			{
				StreetId = address.Street.Id,
				House = address.House,
				Building = address.Building,
				Flat = address.Flat,
				Entrance = address.Entrance,
				Doorphone = address.Doorphone,
				Floor = address.Floor,
				Index = address.Index,
				ExternalCartographyId = address.ExternalCartographyId,
				AdditionalInfo = address.AdditionalInfo,
				RegionId = ((address.Region != null) ? address.Region.Id : Guid.Empty),
				Line1 = address.Line1
			};
		}

		/// <summary>
		/// Compares a stored address with a wrapper field by field. Strings use case-sensitive
		/// ordinal equality, Street uses Equals, and Region uses object.Equals, so two null regions
		/// count as equal. Any single difference, such as "5" against "5A" in House, makes the
		/// addresses unequal.
		/// </summary>
		private static bool AddressesEqual(IAddress address, AddressWrapper other)
		{
			if (address == null)
			{
				throw new ArgumentNullException("address");
			}
			if (other == null)
			{
				throw new ArgumentNullException("other");
			}
			return address.Street.Equals(other.Street) && string.Equals(address.House, other.House) && string.Equals(address.Building, other.Building) && string.Equals(address.Flat, other.Flat) && string.Equals(address.Entrance, other.Entrance) && string.Equals(address.Floor, other.Floor) && string.Equals(address.Doorphone, other.Doorphone) && string.Equals(address.Index, other.Index) && string.Equals(address.ExternalCartographyId, other.ExternalCartographyId) && string.Equals(address.AdditionalInfo, other.AdditionalInfo) && string.Equals(address.Line1, other.Line1) && object.Equals(address.Region, other.Region);
		}

		/// <summary>
		/// Resolves the request customer into a client stub. A null customer returns null, and
		/// every caller of the private Convert overloads receives that null as customerData. The
		/// search is timed and logged, the customer is wrapped with phone and address, and the
		/// client is then created or updated. The id in CustomerData is the existing client's id,
		/// or otherwise the wrapper's id, which CreateClient also uses.
		/// </summary>
		public CustomerData FindOrCreateCustomer(ConvertContext context, global::iikoTransport.OrdersService.Contracts.Front.Common.ICustomer customer, string phone, AddressWrapper address = null)
		{
			if (customer == null)
			{
				return null;
			}

			PluginContextEx.Log.Info("Start customer search.");
			Stopwatch stopwatch = Stopwatch.StartNew();
			IClient existingClient = customerSearcher.Search(customer, phone);
			stopwatch.Stop();
			PluginContextEx.Log.Info("Finish customer search.");
			PluginContextEx.Log.Info("Customer search time - " + stopwatch.ElapsedMilliseconds.GetSecondsFromMilliseconds() + ".");
			CustomerWrapper customerWrapper = TransportDtoToWrappersConverter.Wrap(customer, phone, address);
			// The wrapper's Name, not the stored client name, is returned as CustomerName. Order
			// creation later uses it as the guest name.
			return new CustomerData(this.Convert(context, customerWrapper, existingClient), customerWrapper.Name, (existingClient != null) ? existingClient.Id : customerWrapper.Id);
		}
	}
}
