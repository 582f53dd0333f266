/*
 * Converts Front API order-side objects into outgoing transport contract requests: delivery orders
 * (singly or in a batch), table orders, reserves with their attached order, kitchen orders, and
 * order/reserve error reports. Each top-level conversion reads the conception and terminal group
 * from PluginContextEx.Config and stamps the request with the current UTC time in Unix form. It
 * then walks the object graph through the overloaded Convert methods. Items branch into product
 * and compound shapes, and every modifier is enriched with default, hide-if-default and
 * free-of-charge amounts looked up from the product's modifier schemes. Discounts are merged so
 * that applied ones carry their sums and unapplied ones are sent with zero sums. Enum mappings
 * throw InvalidEnumArgumentException for values they do not list, and the batch entry point logs
 * and skips any delivery whose conversion throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using iikoTransport.Utils;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.UpdateOrder;

namespace Brarovo.Front.Api.Transport.TranportConverters
{
	using iikoTransport = global::iikoTransport;

	/// <summary>
	/// Holds the conversion helpers as nested static classes; only the outbound FrontOut direction
	/// is defined here, and nothing is stored between calls apart from what PluginContextEx and
	/// PluginContext expose.
	/// </summary>
	public static class TransportOrdersConverter
	{
		/// <summary>
		/// Front-to-transport direction: every overload builds a new contract object from a Front
		/// API interface, so callers may convert the same source repeatedly and get equal,
		/// independent results apart from the Unix time stamps.
		/// </summary>
		public static class FrontOut
		{
			/// <summary>
			/// Batch entry point: converts each delivery on its own and packs the successes with
			/// the highest revision seen. maxRevision starts at startRevision, so the result never
			/// reports less than the caller's starting point. For example, with startRevision 10
			/// and deliveries at revisions 8, 15 and 12, the request carries 15. If every delivery
			/// fails, or the array is empty, it carries an empty update list and revision 10.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.SaveOrderUpdatesRequest
				 Convert( IDeliveryOrder[] deliveries, long startRevision)
			{
				// Only the array itself is checked here; a null element fails inside the
				// per-delivery conversion and is caught and logged like any other failure.
				if (deliveries == null)
					throw new ArgumentNullException("deliveries");
				long maxRevision = startRevision;
				List<iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateOrderRequest> updateOrderRequestList = new List<iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateOrderRequest>();
				foreach (IDeliveryOrder delivery in deliveries)
				{
					try
					{
						// The typed null selects the single-delivery overload with no execution
						// data; any exception it throws is handled by the catch below.
						iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateOrderRequest source = TransportOrdersConverter.FrontOut.Convert(delivery, (iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ExecutionData)null);
						PluginContextEx.Log.Info(string.Format("ResultSum after converting: {0} (id={1})", source.Sum, source.Id));
						updateOrderRequestList.Add(source);
						// The revision is read only after the converted request was added, so a
						// delivery that failed conversion never advances maxRevision.
						long revision = delivery.Revision;
						if (revision > maxRevision)
							maxRevision = revision;
					}
					catch (Exception ex)
					{
						// The error is logged and swallowed, so one bad delivery drops out of the
						// batch without stopping the others; only the exception message is kept,
						// not its stack trace.
						PluginContextEx.Log.Error(string.Format("Error on Convert IDeliveryOrder with order id = {0}; error = {1}", delivery.Id, ex.Message));
					}
				}
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.SaveOrderUpdatesRequest(updateOrderRequestList.ToArray(), maxRevision);
			}

			/// <summary>
			/// Builds one UpdateOrderRequest from a delivery. It gathers the optional parts first
			/// (delivery point, cancel info, courier, problem, marketing source, conception), then
			/// converts items, combos, payments, tips and discounts, resolves the customer, copies
			/// times and counters, and passes everything to the contract constructor. Move-related
			/// ids are logged at debug level and a short info line is written at the end.
			/// Exceptions are not caught here, so inconsistent data surfaces to the caller; the
			/// batch overload logs and skips such deliveries. executionData is passed through
			/// unchanged.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateOrderRequest
				Convert(IDeliveryOrder delivery, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ExecutionData executionData = null)
			{
				if (delivery == null)
					throw new ArgumentNullException("delivery");
				// The conception comes from the plugin configuration rather than from the
				// delivery, so every converted delivery carries the same one; a null configured
				// conception simply leaves the field null.
				IConception conception = PluginContextEx.Config.Conception;
				IReadOnlyList< IAppliedDiscountItem> appliedDiscounts = delivery.AppliedDiscounts;
				// A delivery point exists only when the delivery has an address. Coordinates are
				// attached only when both latitude and longitude have values: a latitude of 55.7
				// with a null longitude still sends the address, but with null coordinates.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DeliveryPoint deliveryPoint = null;
				if (delivery.Address != null)
				{
					iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Address address = TransportOrdersConverter.FrontOut.Convert(delivery.Address);
					iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Coordinates coordinates = null;
					double? latitude = delivery.Latitude;
					if (latitude.HasValue)
					{
						double? longitude = delivery.Longitude;
						if (longitude.HasValue)
						{
							latitude = delivery.Latitude;
							double lat = latitude.Value;
							longitude = delivery.Longitude;
							double lon = longitude.Value;
							coordinates = new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Coordinates(lat, lon);
						}
					}
					deliveryPoint = new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DeliveryPoint(coordinates, address, delivery.Address.ExternalCartographyId, delivery.Address.AdditionalInfo);
				}
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CancelInfo cancelInfo = null;
				// A cancel cause requires a cancel time; when the time is missing the
				// ApplicationException aborts this delivery's conversion instead of sending a
				// cancellation without a timestamp.
				if (delivery.CancelCause != null)
				{
					DateTime? cancelTime = delivery.CancelTime;
					if (!cancelTime.HasValue)
						throw new ApplicationException("delivery.CancelTime can't be null when delivery.CancelCause is not null");
					iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CancelCause cause = TransportOrdersConverter.FrontOut.Convert((IDeliveryCancelCause)delivery.CancelCause);
					string cancelComment = delivery.CancelComment;
					cancelInfo = new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CancelInfo(cancelTime.Value, cause, cancelComment);
				}
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CourierInfo courierInfo = null;
				// The courier is sent as an employee together with the flag telling whether the
				// courier was chosen manually; without a courier the whole courier block is null.
				if (delivery.Courier != null)
					courierInfo = new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CourierInfo(TransportOrdersConverter.FrontOut.Convert((IUser)delivery.Courier), delivery.IsCourierSelectedManually);
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Problem problem = null;
				// A problem block is sent when either the flag is set or a comment is present. For
				// example, HasProblem false with a non-empty comment still produces Problem(false,
				// comment); false with an empty or null comment produces null.
				if (delivery.HasProblem || !string.IsNullOrEmpty(delivery.ProblemComment))
					problem = new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Problem(delivery.HasProblem, delivery.ProblemComment);
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.MarketingSource marketingSource = delivery.MarketingSource != null ? TransportOrdersConverter.FrontOut.Convert(delivery.MarketingSource) : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Conception transportConception = conception != null ? TransportOrdersConverter.FrontOut.Convert(conception) : null;
				// Cast, not OfType, is used here, so every delivery item must be an
				// IOrderCookingItem or ToArray throws InvalidCastException. For each item, the
				// combo is the one whose group map contains the item id among its values.
				// SingleOrDefault gives null when no combo claims the item and throws when two
				// combos claim the same item id.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem[] items = delivery.Items.Cast< IOrderCookingItem>().Select<IOrderCookingItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(i => TransportOrdersConverter.FrontOut.Convert(i, delivery.Combos.SingleOrDefault<IOrderCombo>((c => c.OrderRootItemsByGroups.ContainsValue(i.Id))), delivery.PriceCategory)).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>();
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo[] combos = delivery.Combos.Select<IOrderCombo, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo>(new Func<IOrderCombo, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo>(TransportOrdersConverter.FrontOut.Convert)).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo>();
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem[] payments = delivery.Payments.Select<IPaymentItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem>(new Func<IPaymentItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem>(TransportOrdersConverter.FrontOut.Convert)).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem>();
				// Donations are converted separately from ordinary payments and sent as tips
				// items, each with its donation type.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsPaymentItem[] tips = delivery.Donations.Select<IPaymentItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsPaymentItem>(new Func<IPaymentItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsPaymentItem>(TransportOrdersConverter.FrontOut.ConvertTips)).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsPaymentItem>();
				// Discounts are merged from the delivery's full discount list and its applied
				// discounts; see the three-argument Convert for how unapplied ones get zero sums.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem[] discounts = TransportOrdersConverter.FrontOut.Convert((IOrder)delivery, (IReadOnlyList<IDiscountItem>)delivery.Discounts, appliedDiscounts);
				// A registered client becomes a RegularCustomer. Otherwise an anonymous customer
				// is built from the free-text client name, and when that name is null the customer
				// is null as well.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Customer customer = delivery.Client != null ? TransportOrdersConverter.FrontOut.Convert(delivery.Client) : TransportOrdersConverter.FrontOut.ConvertToAnonymousCustomer(delivery.ClientName);
				Guid id = delivery.Id;
				Guid deliveryId = delivery.DeliveryId;
				Guid? sourceId = delivery.SourceId;
				string phone = delivery.Phone;
				string phoneExtension = delivery.PhoneExtension;
				decimal resultSum = delivery.ResultSum;
				decimal processedPaymentsSum = delivery.ProcessedPaymentsSum;
				int number = delivery.Number;
				string originName = delivery.OriginName;
				// The order status and the delivery status are mapped separately; the coarse
				// delivery status here is complemented by the finer client status passed near the
				// end of the constructor call.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderStatus status = TransportOrdersConverter.FrontOut.Convert(delivery.Status);
				iikoTransport.OrdersService.Contracts.Front.Common.DeliveryStatus deliveryStatus = TransportOrdersConverter.FrontOut.Convert(delivery.DeliveryStatus);
				DateTime expectedDeliverTime = delivery.ExpectedDeliverTime;
				DateTime createTime = delivery.CreateTime;
				DateTime? confirmTime = delivery.ConfirmTime;
				DateTime? printTime = delivery.PrintTime;
				// A missing cooking-finish time is filled with the current local time only while
				// the delivery is in the CookingCompleted status; otherwise it stays null.
				DateTime? cookingFinishTime = GetStatusTime(delivery.CookingFinishTime, DeliveryStatus.CookingCompleted);
				DateTime? billTime = delivery.BillTime;
				DateTime? sendTime = delivery.SendTime;
				DateTime? actualDeliverTime = delivery.ActualDeliverTime;
				DateTime? deliveryCloseTime = delivery.DeliveryCloseTime;
				string comment = delivery.Comment;
				IUser deliveryOperator = delivery.DeliveryOperator;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Employee operatorEmployee = deliveryOperator != null ? TransportOrdersConverter.FrontOut.Convert(deliveryOperator) : null;
				TimeSpan? duration = delivery.Duration;
				// Convert.ToInt64 rounds TotalMinutes to the nearest whole minute with ties going
				// to the even number: 90 seconds (1.5 minutes) becomes 2, while 12.5 minutes
				// becomes 12. A null duration stays null.
				long? durationInMinutes = duration.HasValue ? new long?(System.Convert.ToInt64(duration.Value.TotalMinutes)) : new long?();
				// The guests block carries the estimated count as an unsigned number together with
				// the delivery's split-between-persons flag.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.GuestsInfo guestInfo = new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.GuestsInfo((uint)delivery.EstimatedGuestsCount, delivery.SplitBetweenPersons);
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderType orderType = TransportOrdersConverter.FrontOut.Convert(delivery.OrderType);
				int? indexInCourierRoute = delivery.IndexInCourierRoute;
				// The Unix time is taken per call, so deliveries converted in one batch can carry
				// slightly different stamps.
				long unixTime = DateExtensions.ToUnixTime(DateTime.UtcNow);
				int revision = delivery.Revision;
				// The terminal group also comes from configuration; its converter throws
				// ArgumentNullException when none is configured, which fails the whole delivery.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Common.TerminalGroup terminalGroup = TransportOrdersConverter.FrontOut.Convert(PluginContextEx.Config.TerminalGroup);
				Guid? movedDeliveryId = delivery.MovedToDeliveryId;
				Guid? stornedOrderId = delivery.StornedOrderId;
				// Card-program info is always converted, producing a coupon number and the
				// manually applied condition ids when there are any.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.IikoCard5Info iikoCard5Info = TransportOrdersConverter.FrontOut.Convert((IIikoCard51OrderInfo)delivery.IikoCard51Info);
				// Arguments are positional, so their order must match the contract constructor
				// exactly; the literal nulls occupy slots this converter does not fill. Packed
				// time uses the same fallback rule as cooking-finish time but keyed to the Waiting
				// status, and the price category is read through IOrder and may be null.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateOrderRequest updateOrderRequest = new iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateOrderRequest(id, deliveryId, sourceId, customer, phone, phoneExtension, deliveryPoint, resultSum, number, originName, status,
				deliveryStatus, cancelInfo, courierInfo, expectedDeliverTime, createTime, confirmTime, printTime,
				cookingFinishTime, billTime, sendTime, actualDeliverTime, deliveryCloseTime, comment, problem, operatorEmployee,
				transportConception, marketingSource, durationInMinutes, guestInfo, items, combos, payments, discounts, orderType, indexInCourierRoute, unixTime, revision, terminalGroup, null, delivery.MovedFromDeliveryId, delivery.MovedFromTerminalGroupId, delivery.MovedToDeliveryId, delivery.MovedToTerminalGroupId, tips, null, movedDeliveryId, processedPaymentsSum, stornedOrderId, iikoCard5Info, executionData, delivery.Zone, TransportOrdersConverter.FrontOut.ConvertClientStatus(delivery.DeliveryStatus), delivery.IsAsap, GetStatusTime(delivery.PackedTime, DeliveryStatus.Waiting), TransportOrdersConverter.FrontOut.GetPriceCategory(((IOrder)delivery).PriceCategory));
				// Collects only the move-related ids that have values into one debug line. For
				// example, when only MovedFromDeliveryId is set, the log reads "Delivery Id = …,
				// MovedFromDeliveryId = …, ". When none are set, nothing is logged.
				StringBuilder stringBuilder = new StringBuilder();
				if (delivery.MovedFromDeliveryId.HasValue)
					stringBuilder.Append(string.Format("MovedFromDeliveryId = {0}, ", delivery.MovedFromDeliveryId));
				// The movedToDeliveryId local is reused as a scratch variable for each nullable
				// Guid below, so after this point its value no longer matches its name.
				Guid? movedToDeliveryId = delivery.MovedToDeliveryId;
				if (movedToDeliveryId.HasValue)
					stringBuilder.Append(string.Format("MovedToDeliveryId = {0}, ", delivery.MovedToDeliveryId));
				movedToDeliveryId = delivery.MovedFromTerminalGroupId;
				if (movedToDeliveryId.HasValue)
					stringBuilder.Append(string.Format("MovedFromTerminalGroupId = {0}, ", delivery.MovedFromTerminalGroupId));
				movedToDeliveryId = delivery.MovedToTerminalGroupId;
				if (movedToDeliveryId.HasValue)
					stringBuilder.Append(string.Format("MovedToTerminalGroupId = {0}, ", delivery.MovedToTerminalGroupId));
				if (stringBuilder.Length > 0)
					PluginContextEx.Log.Debug(string.Format("Delivery Id = {0}, {1}", delivery.DeliveryId, stringBuilder));
				// The external courier service data is read back from the built request and only
				// whether it is null is logged, never its contents.
				string ecsDataState = updateOrderRequest.ExternalCourierServiceData != null ? "not null" : "null";
				PluginContextEx.Log.Info(string.Format("UpdateOrderRequest orderId = {0}; deliver id = {1}; ecs = {2}", ((iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateOrderBaseRequest)updateOrderRequest).Id, updateOrderRequest.DeliveryId, ecsDataState));
				return updateOrderRequest;

				// Local function that captures delivery. It returns the time recorded by the front
				// when there is one. Without a recorded time, it returns DateTime.Now (local time,
				// not UTC) only if the delivery's current status equals the required status, and
				// null otherwise. For example, a null packed time with status Waiting yields now,
				// while the same null with status OnWay yields null.
				DateTime? GetStatusTime(DateTime? frontStatusTime, DeliveryStatus requiredStatusForTimeToExist)
				{
					if (frontStatusTime.HasValue)
						return frontStatusTime;
					if (delivery.DeliveryStatus != requiredStatusForTimeToExist)
						return null;
					return DateTime.Now;
				}
			}

			/// <summary>
			/// The service type inside the order type must be one of the three mapped values, or
			/// InvalidEnumArgumentException escapes.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderType Convert(IOrderType orderType)
			{
				if (orderType == null)
					throw new ArgumentNullException("orderType");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderType(orderType.Id, orderType.Name, TransportOrdersConverter.FrontOut.Convert(orderType.OrderServiceType));
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.MarketingSource
				Convert(IMarketingSource marketingSource)
			{
				if (marketingSource == null)
					throw new ArgumentNullException("marketingSource");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.MarketingSource(marketingSource.Id, marketingSource.Name);
			}

			/// <summary>
			/// Couriers, operators and waiters are all sent as employees with id, name and cell
			/// phone.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Employee Convert(IUser user)
			{
				if (user == null)
					throw new ArgumentNullException("user");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Employee(user.Id, user.Name, user.CellPhone);
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CancelCause
				Convert(IDeliveryCancelCause deliveryCancelCause)
			{
				if (deliveryCancelCause == null)
					throw new ArgumentNullException("deliveryCancelCause");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CancelCause(deliveryCancelCause.Id, deliveryCancelCause.Name);
			}

			/// <summary>
			/// A registered client is sent with its blacklist state and reason, birth date and
			/// gender; the gender must be one of the three mapped values.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.RegularCustomer
				Convert(IClient client)
			{
				if (client == null)
					throw new ArgumentNullException("client");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.RegularCustomer(client.Id, client.Name, client.Surname, client.Comment, TransportOrdersConverter.FrontOut.Convert(client.Gender), client.InBlacklist, client.BlacklistReason, client.BirthDate);
			}

			/// <summary>
			/// The anonymous customer is returned through its base Customer type, so the caller can
			/// hold either customer kind in one variable; a null name means no customer at all.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Customer
				ConvertToAnonymousCustomer(string clientName)
			{
				if (clientName != null)
					return (iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Customer)new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.AnonymousCustomer(clientName);
				return null;
			}

			/// <summary>
			/// Front pickup orders map to the transport's DeliveryByClient value; every other name
			/// maps one to one, and unlisted values throw.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Common.OrderServiceType
				Convert(OrderServiceTypes type)
			{
				switch (type)
				{
					case OrderServiceTypes.Common:
						return iikoTransport.OrdersService.Contracts.Front.Common.OrderServiceType.Common;
					case OrderServiceTypes.DeliveryPickUp:
						return iikoTransport.OrdersService.Contracts.Front.Common.OrderServiceType.DeliveryByClient;
					case OrderServiceTypes.DeliveryByCourier:
						return iikoTransport.OrdersService.Contracts.Front.Common.OrderServiceType.DeliveryByCourier;
					default:
						throw new InvalidEnumArgumentException("type", (int)type, typeof(OrderServiceTypes));
				}
			}

			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderStatus
				Convert(OrderStatus status)
			{
				// Only New, Bill, Closed and Deleted are mapped; any other order status throws,
				// which fails the whole order conversion.
				switch (status)
				{
					case Brarovo.Front.Api.Data.Orders.OrderStatus.Bill:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderStatus.Bill;
					case Brarovo.Front.Api.Data.Orders.OrderStatus.Closed:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderStatus.Closed;
					case Brarovo.Front.Api.Data.Orders.OrderStatus.Deleted:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderStatus.Deleted;
					case Brarovo.Front.Api.Data.Orders.OrderStatus.New:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderStatus.New;
					default:
						throw new InvalidEnumArgumentException("status", (int)status, typeof(OrderStatus));
				}
			}

			private static iikoTransport.OrdersService.Contracts.Front.Common.DeliveryStatus
				Convert(DeliveryStatus deliveryStatus)
			{
				// Several front statuses collapse into one transport status here: New,
				// CookingStarted and CookingCompleted all become New, and Waiting and
				// ReadyForDispatch both become Waiting. The finer distinction is sent separately
				// through ConvertClientStatus.
				switch (deliveryStatus)
				{
					case DeliveryStatus.Unconfirmed:
						return iikoTransport.OrdersService.Contracts.Front.Common.DeliveryStatus.Unconfirmed;
					case DeliveryStatus.New:
					case DeliveryStatus.CookingStarted:
					case DeliveryStatus.CookingCompleted:
						return iikoTransport.OrdersService.Contracts.Front.Common.DeliveryStatus.New;
					case DeliveryStatus.Waiting:
					case DeliveryStatus.ReadyForDispatch:
						return iikoTransport.OrdersService.Contracts.Front.Common.DeliveryStatus.Waiting;
					case DeliveryStatus.OnWay:
						return iikoTransport.OrdersService.Contracts.Front.Common.DeliveryStatus.OnWay;
					case DeliveryStatus.Delivered:
						return iikoTransport.OrdersService.Contracts.Front.Common.DeliveryStatus.Delivered;
					case DeliveryStatus.Closed:
						return iikoTransport.OrdersService.Contracts.Front.Common.DeliveryStatus.Closed;
					case DeliveryStatus.Cancelled:
						return iikoTransport.OrdersService.Contracts.Front.Common.DeliveryStatus.Cancelled;
					default:
						throw new InvalidEnumArgumentException("deliveryStatus", (int)deliveryStatus, typeof(DeliveryStatus));
				}
			}

			private static iikoTransport.OrdersService.Contracts.Front.Common.Gender
				Convert(Gender gender)
			{
				switch (gender)
				{
					case Gender.NotSpecified:
						return iikoTransport.OrdersService.Contracts.Front.Common.Gender.NotSpecified;
					case Gender.Male:
						return iikoTransport.OrdersService.Contracts.Front.Common.Gender.Male;
					case Gender.Female:
						return iikoTransport.OrdersService.Contracts.Front.Common.Gender.Female;
					default:
						throw new InvalidEnumArgumentException("gender", (int)gender, typeof(Gender));
				}
			}

			/// <summary>
			/// Merges discounts: applied discounts come first with their real sums, followed by
			/// every discount whose type is not among the applied types, sent with a zero sum.
			/// Matching is by discount type equality, not by discount item. For example, with
			/// discounts A (type T1) and B (type T2) and only A applied, the result is [A with its
			/// sum, B with 0]; a second discount of type T1 that was not applied is left out
			/// entirely.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem[]
				Convert(IOrder delivery,IReadOnlyList<IDiscountItem> discounts, IReadOnlyList< IAppliedDiscountItem> appliedDiscountItems)
			{
				if (discounts == null)
					throw new ArgumentNullException("discounts");
				if (appliedDiscountItems == null)
					throw new ArgumentNullException("appliedDiscountItems");
				PluginContextEx.Log.Info(string.Format("ResultSum={0}, convert {1} discounts and {2} appliedDiscountItems...", delivery.ResultSum, discounts.Count, appliedDiscountItems.Count));
				// Each applied item must carry a discount with a type; the collected types decide
				// which entries of the full list are treated as already sent.
				List<IDiscountType> appliedDiscountTypes = appliedDiscountItems.Select<IAppliedDiscountItem, IDiscountType>(applied => applied.Discount.DiscountType).ToList<IDiscountType>();
				// The filter is lazy and is evaluated only when AddRange enumerates it, after the
				// applied discounts have been converted.
				IEnumerable<IDiscountItem> notAppliedDiscounts =
				 discounts.Where<IDiscountItem>(d => !appliedDiscountTypes.Contains(d.DiscountType));
				PluginContextEx.Log.Info("Adding applied discount items...");
				List<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem> discountItems = appliedDiscountItems.Select<IAppliedDiscountItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem>(d => TransportOrdersConverter.FrontOut.ConvertAppliedDiscounts(delivery, d)).ToList<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem>();
				PluginContextEx.Log.Info("Adding zero discounts...");
				discountItems.AddRange(
				 notAppliedDiscounts.Select<IDiscountItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem>(dt => TransportOrdersConverter.FrontOut.ConvertZeroDiscounts(delivery, dt)));
				return discountItems.ToArray();
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountType Convert(IDiscountType discountType)
			{
				if (discountType == null)
					throw new ArgumentNullException("discountType");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountType(discountType.Id, discountType.Name);
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Common.TerminalGroup Convert(ITerminalsGroup terminalsGroup)
			{
				if (terminalsGroup == null)
					throw new ArgumentNullException("terminalsGroup");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Common.TerminalGroup(terminalsGroup.Id, terminalsGroup.Name);
			}

			/// <summary>
			/// A payment carries its type, sum and the preliminary, prepay, external, externally
			/// processed and externally fiscalized flags; additional data is filled only for the
			/// card-program case handled in ConvertAdditionalData.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem Convert(IPaymentItem paymentItem)
			{
				if (paymentItem == null)
					throw new ArgumentNullException("paymentItem");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem(TransportOrdersConverter.FrontOut.Convert(paymentItem.Type), paymentItem.Sum, paymentItem.IsPreliminary, paymentItem.IsPrepay, paymentItem.IsExternal, paymentItem.IsProcessedExternally, TransportOrdersConverter.FrontOut.ConvertAdditionalData(paymentItem), paymentItem.IsFiscalizedExternally);
			}

			/// <summary>
			/// Tips mirror ordinary payment items field for field and add the donation type as a
			/// TipsType.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsPaymentItem
				ConvertTips(IPaymentItem paymentItem)
			{
				if (paymentItem == null)
					throw new ArgumentNullException("paymentItem");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsPaymentItem(TransportOrdersConverter.FrontOut.Convert(paymentItem.Type), paymentItem.Sum, paymentItem.IsPreliminary, paymentItem.IsPrepay, paymentItem.IsExternal, paymentItem.IsProcessedExternally, TransportOrdersConverter.FrontOut.ConvertAdditionalData(paymentItem), paymentItem.IsFiscalizedExternally, TransportOrdersConverter.FrontOut.Convert(paymentItem.DonationType));
			}

			/// <summary>
			/// The donation type is copied by id and name.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsType
				Convert(IDonationType donationType)
			{
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsType(donationType.Id, donationType.Name);
			}

			/// <summary>
			/// Additional data is produced only for a preliminary payment whose additional data is
			/// the card-program type; the credential and search scope are copied across. A
			/// non-preliminary payment, or one with other additional data, gets null.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Common.PaymentAdditionalData ConvertAdditionalData(
				IPaymentItem paymentItem)
			{
				if (paymentItem == null)
					throw new ArgumentNullException("paymentItem");
				if (paymentItem.IsPreliminary && paymentItem.AdditionalData is IikoCard51PaymentItemAdditionalData data)
					return new iikoTransport.OrdersService.Contracts.Front.Common.IikoCardPaymentAdditionalData(data.Credential, TransportOrdersConverter.FrontOut.Convert(data.SearchScope));
				return null;
			}

			/// <summary>
			/// WebServer is the one renamed value, mapping to PublicSite. Unknown scopes throw
			/// ArgumentException with the value in the message rather than
			/// InvalidEnumArgumentException.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Common.IikoCardSearchScope Convert(IikoCard51SearchScope searchScope)
			{
				switch (searchScope)
				{
					case IikoCard51SearchScope.None:
						return iikoTransport.OrdersService.Contracts.Front.Common.IikoCardSearchScope.None;
					case IikoCard51SearchScope.Local:
						return iikoTransport.OrdersService.Contracts.Front.Common.IikoCardSearchScope.Local;
					case IikoCard51SearchScope.Server:
						return iikoTransport.OrdersService.Contracts.Front.Common.IikoCardSearchScope.Server;
					case IikoCard51SearchScope.WebServer:
						return iikoTransport.OrdersService.Contracts.Front.Common.IikoCardSearchScope.PublicSite;
					case IikoCard51SearchScope.InternetServer:
						return iikoTransport.OrdersService.Contracts.Front.Common.IikoCardSearchScope.InternetServer;
					case IikoCard51SearchScope.PreprocessingResult:
						return iikoTransport.OrdersService.Contracts.Front.Common.IikoCardSearchScope.PreprocessingResult;
					default:
						throw new ArgumentException(string.Format("Front API IikoCard51SearchScope={0} is unknown.", searchScope));
				}
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentType
				Convert(IPaymentType paymentType)
			{
				if (paymentType == null)
					throw new ArgumentNullException("paymentType");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentType(paymentType.Id, paymentType.Name, TransportOrdersConverter.FrontOut.Convert(paymentType.Kind));
			}

			/// <summary>
			/// Maps purely by numeric value, so both enums must keep the same underlying numbers;
			/// an unknown value passes through unchecked as an undefined transport value.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Common.PaymentTypeKind
				Convert(PaymentTypeKind paymentTypeKind)
			{
				return(iikoTransport.OrdersService.Contracts.Front.Common.PaymentTypeKind) paymentTypeKind;
			}

			/// <summary>
			/// A combo carries its id, name, amount, price and source action; its size is optional
			/// and becomes null when absent.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo
				Convert(IOrderCombo orderCombo)
			{
				if (orderCombo == null)
					throw new ArgumentNullException("orderCombo");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo(orderCombo.Id, orderCombo.Name, orderCombo.Amount, orderCombo.Price, orderCombo.SourceActionId, orderCombo.Size != null ? TransportOrdersConverter.FrontOut.Convert(orderCombo.Size) : null);
			}

			/// <summary>
			/// Items that are not product items are cast to compound items, so any other kind of
			/// cooking item throws InvalidCastException here.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem
				Convert(IOrderCookingItem orderItem, IOrderCombo combo, IPriceCategory priceCategory)
			{
				if (orderItem == null)
					throw new ArgumentNullException("orderItem");
				return !(orderItem is IOrderProductItem orderProductItem) ? TransportOrdersConverter.FrontOut.ConvertCompoundOrderItem((IOrderCompoundItem)orderItem, combo, priceCategory) : TransportOrdersConverter.FrontOut.ConvertProductOrderItem(orderProductItem, combo, priceCategory);
			}

			/// <summary>
			/// Service items reach this converter only from the reserve and table-order paths,
			/// which pick them out with OfType and append them after the cooking items.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem
				Convert(IOrderServiceItem serviceItem)
			{
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ServiceOrderItem(TransportOrdersConverter.FrontOut.Convert(serviceItem.Status), TransportOrdersConverter.FrontOut.ConvertDeletedInfo((IOrderRootItem)serviceItem), serviceItem.PrintTime, TransportOrdersConverter.FrontOut.Convert(serviceItem.Service), serviceItem.Cost);
			}

			/// <summary>
			/// Item statuses map one to one; any other value throws.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemStatus
				Convert(OrderItemStatus status)
			{
				switch (status)
				{
					case OrderItemStatus.Added:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemStatus.Added;
					case OrderItemStatus.PrintedNotCooking:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemStatus.PrintedNotCooking;
					case OrderItemStatus.CookingStarted:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemStatus.CookingStarted;
					case OrderItemStatus.CookingCompleted:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemStatus.CookingCompleted;
					case OrderItemStatus.Served:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemStatus.Served;
					default:
						throw new InvalidEnumArgumentException("status", (int)status, typeof(OrderItemStatus));
				}
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ProductSize Convert(IProductSize productSize)
			{
				if (productSize == null)
					throw new ArgumentNullException("productSize");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ProductSize(productSize.Id, productSize.Name);
			}

			/// <summary>
			/// Converts a product line. A comment is sent only when it exists and is not marked
			/// deleted. When the item belongs to a combo, Single finds the combo group whose value
			/// is this item's id; it throws if there is no such entry or more than one. The group
			/// id and name are then copied. Each modifier is enriched with default info from the
			/// product's own modifier scheme and normalized against the item amount.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem
				ConvertProductOrderItem(IOrderProductItem orderItem, IOrderCombo combo,
					IPriceCategory priceCategory)
			{
				if (orderItem == null)
					throw new ArgumentNullException("orderItem");
				string comment = orderItem.Comment != null && !orderItem.Comment.Deleted ? orderItem.Comment.Comment : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ProductSize size = orderItem.Size != null ? TransportOrdersConverter.FrontOut.Convert(orderItem.Size) : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ComboItemInformation comboInformation = combo != null ? new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ComboItemInformation(combo.Id, combo.SourceActionId, combo.OrderRootItemsByGroups.Single<KeyValuePair<ComboGroupIdAndName, Guid>>(cg => cg.Value == orderItem.Id).Key.GroupId, combo.OrderRootItemsByGroups.Single<KeyValuePair<ComboGroupIdAndName, Guid>>(cg => cg.Value == orderItem.Id).Key.GroupName) : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier[] modifiers = orderItem.AssignedModifiers.Select<IOrderModifierItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier>(m =>
				{
					ModifierDefaultInfo productModifierDefaultInfo = TransportOrdersConverter.FrontOut.GetProductModifierDefaultInfo(m, orderItem.Product, priceCategory);
					return TransportOrdersConverter.FrontOut.Convert(m, orderItem.Amount, productModifierDefaultInfo.DefaultAmount, productModifierDefaultInfo.HideIfDefaultAmount, productModifierDefaultInfo.FreeOfChargeAmount);
				}).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier>();
				// The cheque category is derived from the product type, and the item id is passed
				// as the position id so discount positions can refer to it.
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ProductOrderItem(TransportOrdersConverter.FrontOut.Convert(orderItem.Status), TransportOrdersConverter.FrontOut.ConvertDeletedInfo((IOrderRootItem)orderItem), orderItem.Amount, comment, orderItem.PrintTime, size, comboInformation, TransportOrdersConverter.FrontOut.Convert(orderItem.Product), modifiers, TransportOrdersConverter.FrontOut.Convert(orderItem.Codes), orderItem.Price, orderItem.Cost, orderItem.IsPricePredefined, orderItem.ResultSum, orderItem.TaxPercent, TransportOrdersConverter.FrontOut.GetChequeItemCategory(orderItem.Product.Type), orderItem.Id);
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Product Convert(IProduct product)
			{
				if (product == null)
					throw new ArgumentNullException("product");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Product(product.Id, product.Name);
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DeletionMethod Convert(IDeletionMethod deletionMethod)
			{
				if (deletionMethod == null)
					throw new ArgumentNullException("deletionMethod");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DeletionMethod(deletionMethod.Id, deletionMethod.Comment, TransportOrdersConverter.FrontOut.Convert(deletionMethod.RemovalType));
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.RemovalType Convert(IRemovalType removalType)
			{
				if (removalType == null)
					throw new ArgumentNullException("removalType");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.RemovalType(removalType.Id, removalType.Name);
			}

			/// <summary>
			/// Only the Service product type is reported as a service; every other product type is
			/// reported as a product.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ChequeItemCategory
				GetChequeItemCategory(ProductType type)
			{
				return type == ProductType.Service ? iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ChequeItemCategory.Service : iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ChequeItemCategory.Product;
			}

			/// <summary>
			/// Converts one modifier. Amounts that depend on the parent are divided by parentAmount
			/// and rounded to even: 6 per parent amount 3 gives 2, and 5 per 2 (2.5) gives 2.
			/// Independent amounts are sent unchanged. A parent amount of zero throws
			/// DivideByZeroException for dependent modifiers. The default, hide and free-of-charge
			/// values come from the caller's scheme lookup and may each be null.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier
				Convert(IOrderModifierItem modifierOrderItem, decimal parentAmount, int? defaultAmount, bool? hideIfDefaultAmount, int? freeOfChargeAmount)
			{
				if (modifierOrderItem == null)
					throw new ArgumentNullException("modifierOrderItem");
				decimal amount = modifierOrderItem.AmountIndependentOfParentAmount ? modifierOrderItem.Amount : Math.Round(modifierOrderItem.Amount / parentAmount);
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ProductGroup productGroup = null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ItemDeletedInfo itemDeletedInfo = null;
				if (modifierOrderItem.ProductGroup != null)
					productGroup = TransportOrdersConverter.FrontOut.Convert(modifierOrderItem.ProductGroup);
				// A deleted modifier must name its deletion method, or ApplicationException aborts
				// the conversion of the enclosing order.
				if (modifierOrderItem.Deleted)
				{
					if (modifierOrderItem.DeletionMethod == null)
						throw new ApplicationException("orderItem.DeletionMethod can't be null if orderItem.Deleted == true");
					itemDeletedInfo = new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ItemDeletedInfo(TransportOrdersConverter.FrontOut.Convert((IDeletionMethod)modifierOrderItem.DeletionMethod));
				}
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Product product = TransportOrdersConverter.FrontOut.Convert(modifierOrderItem.Product);
				bool amountIndependentOfParentAmount = modifierOrderItem.AmountIndependentOfParentAmount;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemIdentifierCode[][] codes = TransportOrdersConverter.FrontOut.Convert(modifierOrderItem.Codes);
				decimal price = modifierOrderItem.Price;
				bool isPricePredefined = modifierOrderItem.IsPricePredefined;
				decimal resultSum = modifierOrderItem.ResultSum;
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier(product, amount, amountIndependentOfParentAmount, codes, productGroup, price, isPricePredefined, modifierOrderItem.Cost, resultSum, itemDeletedInfo, modifierOrderItem.TaxPercent, TransportOrdersConverter.FrontOut.GetChequeItemCategory(modifierOrderItem.Product.Type), modifierOrderItem.Id, defaultAmount, hideIfDefaultAmount, freeOfChargeAmount);
			}

			/// <summary>
			/// A null code list yields null rather than an empty array. Otherwise the nested lists
			/// become a jagged array in the same order, and a null code inside throws
			/// ArgumentNullException.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemIdentifierCode[][]
				Convert(IReadOnlyList<IReadOnlyList<OrderItemIdentifierCode>> codes)
			{
				if (codes == null)
					return null;
				return codes.Select<IReadOnlyList<OrderItemIdentifierCode>, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemIdentifierCode[]>(innerList => innerList.Select<OrderItemIdentifierCode, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemIdentifierCode>(code => TransportOrdersConverter.FrontOut.Convert(code)).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemIdentifierCode>()).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemIdentifierCode[]>();
			}

			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemIdentifierCode
				Convert(OrderItemIdentifierCode code)
			{
				if (code == null)
					throw new ArgumentNullException("code");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemIdentifierCode(code.Id, TransportOrdersConverter.FrontOut.Convert(code.Code), TransportOrdersConverter.FrontOut.Convert(code.Flags));
			}

			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.IdentifierCode
				Convert(IdentifierCode identifierCode)
			{
				if (identifierCode == null)
					throw new ArgumentNullException("identifierCode");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.IdentifierCode(identifierCode.Value);
			}

			/// <summary>
			/// Enum.ToString joins the names of set flags with ", " when the type is a flags enum,
			/// and splitting on that separator yields one string per name; for a single named value
			/// the array has one element.
			/// </summary>
			private static string[] Convert(IdentifierCodeFlags flags)
			{
				return flags.ToString().Split(new string[1]
				{ ", " }, StringSplitOptions.RemoveEmptyEntries);
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ProductGroup
				Convert(IProductGroup productGroup)
			{
				if (productGroup == null)
					throw new ArgumentNullException("productGroup");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ProductGroup(productGroup.Id, productGroup.Name);
			}

			/// <summary>
			/// Converts a compound (split) item. When a secondary component exists, each component
			/// is sent with half the item amount: an item amount of 2 gives 1 to each half, and
			/// component modifiers are normalized against that halved amount. Common modifiers are
			/// normalized against the full item amount. The combo lookup uses Single the same way
			/// as for product items.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem
				ConvertCompoundOrderItem(IOrderCompoundItem orderItem, IOrderCombo combo, IPriceCategory priceCategory)
			{
				if (orderItem == null)
					throw new ArgumentNullException("orderItem");
				string comment = orderItem.Comment != null && !orderItem.Comment.Deleted ? orderItem.Comment.Comment : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ProductSize size = orderItem.Size != null ? TransportOrdersConverter.FrontOut.Convert(orderItem.Size) : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ComboItemInformation comboInformation = combo != null ? new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ComboItemInformation(combo.Id, combo.SourceActionId, combo.OrderRootItemsByGroups.Single<KeyValuePair<ComboGroupIdAndName, Guid>>(cg => cg.Value == orderItem.Id).Key.GroupId, combo.OrderRootItemsByGroups.Single<KeyValuePair<ComboGroupIdAndName, Guid>>(cg => cg.Value == orderItem.Id).Key.GroupName) : null;
				decimal amount = orderItem.SecondaryComponent != null ? orderItem.Amount / 2M : orderItem.Amount;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CompoundOrderItemComponent primaryComponent = TransportOrdersConverter.FrontOut.Convert(
				 (IOrderCompoundItemComponent)orderItem.PrimaryComponent, amount, priceCategory);
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CompoundOrderItemComponent secondaryComponent = orderItem.SecondaryComponent != null ? TransportOrdersConverter.FrontOut.Convert(
				 (IOrderCompoundItemComponent)orderItem.SecondaryComponent, amount, priceCategory) : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier[] commonModifiers = null;
				// Common modifiers are converted only when the primary product has a template.
				// Otherwise the field is null, not an empty array, and
				// GetCommonModifierDefaultInfo, which reads the template without a check, is never
				// reached.
				if (orderItem.PrimaryComponent.Product.Template != null)
					commonModifiers = orderItem.CommonModifiers.Select<IOrderModifierItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier>(m =>
					{
						ModifierDefaultInfo commonModifierDefaultInfo = TransportOrdersConverter.FrontOut.GetCommonModifierDefaultInfo(m, orderItem.PrimaryComponent.Product, priceCategory);
						return TransportOrdersConverter.FrontOut.Convert(m, orderItem.Amount, commonModifierDefaultInfo.DefaultAmount, commonModifierDefaultInfo.HideIfDefaultAmount, commonModifierDefaultInfo.FreeOfChargeAmount);
					}).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier>();
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CompoundOrderItem(TransportOrdersConverter.FrontOut.Convert(orderItem.Status),
					TransportOrdersConverter.FrontOut.ConvertDeletedInfo((IOrderRootItem)orderItem), orderItem.Amount, comment, orderItem.PrintTime,
					size, comboInformation, primaryComponent, secondaryComponent, commonModifiers, TransportOrdersConverter.FrontOut.Convert(orderItem.Template));
			}

			/// <summary>
			/// Default info for a common modifier of a templated compound item. Parameters come
			/// from the plugin operations by product, and the group and simple lists come from the
			/// template's common modifiers for the given price category. The caller must ensure the
			/// product has a template.
			/// </summary>
			private static ModifierDefaultInfo GetCommonModifierDefaultInfo(IOrderModifierItem modifier, IProduct orderItemProduct, IPriceCategory priceCategory)
			{
				if (modifier == null)
					throw new ArgumentNullException("modifier");
				if (orderItemProduct == null)
					throw new ArgumentNullException("orderItemProduct");
				IReadOnlyList<ITemplatedModifierParams> modifiersByProduct = PluginContext.Operations.GetTemplatedModifiersParamsByProduct(orderItemProduct);
				IReadOnlyList<IGroupModifier> commonGroupModifiers = orderItemProduct.Template.GetCommonGroupModifiers(priceCategory);
				IReadOnlyList<ISimpleModifier> commonSimpleModifiers = orderItemProduct.Template.GetCommonSimpleModifiers(priceCategory);
				return TransportOrdersConverter.FrontOut.GetModifierDefaultInfo(modifier, modifiersByProduct, commonGroupModifiers, commonSimpleModifiers);
			}

			/// <summary>
			/// Default info for a modifier of a compound item component. It uses the product's
			/// templated parameters and the template's splittable modifier lists for the price
			/// category, so the component product must have a template.
			/// </summary>
			private static ModifierDefaultInfo GetSplittableModifierDefaultInfo(IOrderModifierItem modifier, IProduct orderItemProduct, IPriceCategory priceCategory)
			{
				if (modifier == null)
					throw new ArgumentNullException("modifier");
				if (orderItemProduct == null)
					throw new ArgumentNullException("orderItemProduct");
				IReadOnlyList<ITemplatedModifierParams> modifiersParams = orderItemProduct.GetTemplatedModifiersParams();
				IReadOnlyList<IGroupModifier> splittableGroupModifiers = orderItemProduct.Template.GetSplittableGroupModifiers(priceCategory);
				IReadOnlyList<ISimpleModifier> splittableSimpleModifiers = orderItemProduct.Template.GetSplittableSimpleModifiers(priceCategory);
				return TransportOrdersConverter.FrontOut.GetModifierDefaultInfo(modifier, modifiersParams, splittableGroupModifiers, splittableSimpleModifiers);
			}

			/// <summary>
			/// Default info for a modifier of a plain product item, drawn from the product's own
			/// templated parameters and its group and simple modifiers for the price category.
			/// </summary>
			private static ModifierDefaultInfo GetProductModifierDefaultInfo(IOrderModifierItem modifier, IProduct orderItemProduct, IPriceCategory priceCategory)
			{
				if (modifier == null)
					throw new ArgumentNullException("modifier");
				if (orderItemProduct == null)
					throw new ArgumentNullException("orderItemProduct");
				IReadOnlyList<ITemplatedModifierParams> modifiersParams = orderItemProduct.GetTemplatedModifiersParams();
				IReadOnlyList<IGroupModifier> groupModifiers = orderItemProduct.GetGroupModifiers(priceCategory);
				IReadOnlyList<ISimpleModifier> simpleModifiers = orderItemProduct.GetSimpleModifiers(priceCategory);
				return TransportOrdersConverter.FrontOut.GetModifierDefaultInfo(modifier, modifiersParams, groupModifiers, simpleModifiers);
			}

			/// <summary>
			/// Resolves default, hide-if-default and free-of-charge amounts for one modifier.
			/// Templated parameters matched on both product group and product take precedence for
			/// the two amounts. Hide-if-default comes only from a group's child modifier. Without
			/// matched parameters, amounts fall back to the child modifier for group modifiers or
			/// to the simple modifier for ungrouped ones. For example, parameters with
			/// DefaultAmount 1 and a child with DefaultAmount 2 and hide true give (1, true,
			/// parameters' free amount).
			/// </summary>
			private static ModifierDefaultInfo GetModifierDefaultInfo(IOrderModifierItem modifier, IReadOnlyCollection<ITemplatedModifierParams> modifierParams, IReadOnlyCollection<IGroupModifier> groupModifiers, IReadOnlyCollection<ISimpleModifier> simpleModifiers)
			{
				if (modifier == null)
					throw new ArgumentNullException("modifier");
				if (modifierParams == null)
					throw new ArgumentNullException("modifierParams");
				if (groupModifiers == null)
					throw new ArgumentNullException("groupModifiers");
				if (simpleModifiers == null)
					throw new ArgumentNullException("simpleModifiers");
				// SingleOrDefault throws if two parameter entries match the same group and product
				// pair; object.Equals also treats two null groups as equal, so ungrouped modifiers
				// can match ungrouped parameters.
				ITemplatedModifierParams matchedParams = modifierParams.SingleOrDefault<ITemplatedModifierParams>(x => object.Equals(x.ProductGroup, modifier.ProductGroup) && object.Equals(x.Product, modifier.Product));
				int? defaultAmount = matchedParams != null ? new int?(matchedParams.DefaultAmount) : new int?();
				int? freeOfChargeAmount = matchedParams != null ? new int?(matchedParams.FreeOfChargeAmount) : new int?();
				bool? hideIfDefaultAmount = new bool?();
				// A modifier with a product group is looked up first by group and then by product
				// inside it; a missing group or child leaves the corresponding values null.
				if (modifier.ProductGroup != null)
				{
					IGroupModifier groupModifier = groupModifiers.SingleOrDefault<IGroupModifier>((x => object.Equals(x.ProductGroup, modifier.ProductGroup)));
					IChildModifier childModifier = groupModifier?.Items.SingleOrDefault<IChildModifier>(x => object.Equals(((IChildModifierBase)x).Product, modifier.Product));
					hideIfDefaultAmount = childModifier?.HideIfDefaultAmount;
					if (matchedParams == null)
					{
						defaultAmount = childModifier?.DefaultAmount;
						freeOfChargeAmount = childModifier?.FreeOfChargeAmount;
					}
				}
				else if (matchedParams == null)
				{
					// Ungrouped modifiers need the simple-modifier fallback only when no templated
					// parameters matched; with matched parameters, hide-if-default stays null for
					// them.
					ISimpleModifier simpleModifier = simpleModifiers.SingleOrDefault<ISimpleModifier>(x => object.Equals(((ISimpleModifierBase)x).Product, modifier.Product));
					defaultAmount = simpleModifier?.DefaultAmount;
					freeOfChargeAmount = simpleModifier?.FreeOfChargeAmount;
				}
				return new ModifierDefaultInfo(defaultAmount, hideIfDefaultAmount, freeOfChargeAmount);

			}

			/// <summary>
			/// Unlike most converters here, a null template is accepted and yields null, because
			/// items without a template pass their null template straight in.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CompoundItemTemplate
				Convert(ICompoundItemTemplate template)
			{
				if (template == null)
					return null;
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CompoundItemTemplate(template.Id, template.Name);
			}

			/// <summary>
			/// componentsAmount serves both as the component's sent amount and as the parent amount
			/// for normalizing its modifiers, so component modifiers are expressed per half-item
			/// when the item is split.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CompoundOrderItemComponent Convert(
				IOrderCompoundItemComponent compoundItemComponent, decimal componentsAmount, IPriceCategory priceCategory)
			{
				if (compoundItemComponent == null)
					throw new ArgumentNullException("compoundItemComponent");
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier[] modifiers = compoundItemComponent.Modifiers.Select<IOrderModifierItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier>(m =>
				{
					ModifierDefaultInfo splittableModifierDefaultInfo = TransportOrdersConverter.FrontOut.GetSplittableModifierDefaultInfo(m, compoundItemComponent.Product, priceCategory);
					return TransportOrdersConverter.FrontOut.Convert(m, componentsAmount, splittableModifierDefaultInfo.DefaultAmount, splittableModifierDefaultInfo.HideIfDefaultAmount, splittableModifierDefaultInfo.FreeOfChargeAmount);
				}).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemModifier>();
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Product product = TransportOrdersConverter.FrontOut.Convert(compoundItemComponent.Product);
				bool isPricePredefined = compoundItemComponent.IsPricePredefined;
				decimal resultSum = compoundItemComponent.ResultSum;
				double taxPercent = compoundItemComponent.TaxPercent;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ChequeItemCategory orderItemCategory = TransportOrdersConverter.FrontOut.GetChequeItemCategory(compoundItemComponent.Product.Type);
				Guid? positionId = compoundItemComponent.Id;
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.CompoundOrderItemComponent(product, modifiers, compoundItemComponent.Price, componentsAmount, compoundItemComponent.Cost, isPricePredefined, resultSum, taxPercent, orderItemCategory, positionId);
			}

			/// <summary>
			/// The street is required and converted with its city, while the region is optional;
			/// the remaining address parts are copied as given.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Address
				Convert(IAddress address)
			{
				if (address == null)
					throw new ArgumentNullException("address");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Address(TransportOrdersConverter.FrontOut.Convert(address.Street), address.Index, address.House, address.Building, address.Flat, address.Entrance, address.Floor, address.Doorphone, address.Region != null ? TransportOrdersConverter.FrontOut.Convert(address.Region) : null, address.Line1, address.Line2);
			}

			/// <summary>
			/// A street always carries its city, and that converter throws when the city is null.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Street
				Convert(IStreet street)
			{
				if (street == null)
					throw new ArgumentNullException("street");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Street(street.Id, street.Name, TransportOrdersConverter.FrontOut.Convert(street.City));
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Region
				Convert(IRegion source)
			{
				if (source == null)
					throw new ArgumentNullException("source");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Region(source.Id, source.Name);
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.City
				Convert(ICity city)
			{
				if (city == null)
					throw new ArgumentNullException("city");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.City(city.Id, city.Name);
			}

			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Conception
				Convert(IConception conception)
			{
				if (conception == null)
					throw new ArgumentNullException("conception");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Conception(conception.Id, conception.Name, conception.Code);
			}

			/// <summary>
			/// Packages an order error with the terminal group and the error code mapped by numeric
			/// value; the remaining fields are copied unchanged.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.CreateOrderErrorRequest
				Convert(OrderErrorInfo source)
			{
				if (source == null)
					throw new ArgumentNullException("source");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.CreateOrderErrorRequest(source.OrderId, TransportOrdersConverter.FrontOut.Convert(source.TerminalGroup), TransportOrdersConverter.FrontOut.Convert(source.Code), source.Message, source.Description, source.Timestamp, source.AdditionalData, source.ErrorReason);
			}

			/// <summary>
			/// Inconsistent entities are cast to the transport enum by numeric value; a null list
			/// stays null rather than becoming an empty array.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Errors.FullOrderUpdateError Convert(
				FullOrderUpdateError source)
			{
				if (source == null)
					throw new ArgumentNullException("source");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Errors.FullOrderUpdateError(
					source.InconsistentEntities?.Select<UpdateOrder.FullOrderUpdate.UpdatingEntity,
						iikoTransport.OrdersService.Contracts.Front.Outcoming.Errors.UpdatingEntity>(e => (iikoTransport.OrdersService.Contracts.Front.Outcoming.Errors.UpdatingEntity)e).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Errors.UpdatingEntity>(),
					TransportOrdersConverter.FrontOut.Convert(source.Code),
					source.Message,
					source.Description);
			}

			/// <summary>
			/// The error code is mapped only by its underlying number, so both enums must keep
			/// matching numeric values for the codes to line up.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Errors.ErrorCode Convert(
				Exceptions.ErrorCode errorCode)
			{
				int code = (int)errorCode;
				try
				{
					return (iikoTransport.OrdersService.Contracts.Front.Outcoming.Errors.ErrorCode)code;
				}
				catch (Exception)
				{
					return iikoTransport.OrdersService.Contracts.Front.Outcoming.Errors.ErrorCode.Unknown;
				}
			}

			/// <summary>
			/// Converts a reserve. Its tables are kept only if the section cache knows their
			/// restaurant section, and unknown tables are silently dropped. The entity id is the
			/// external id when it is set and the reserve's own id otherwise, while the second id
			/// is always the reserve id. An attached order is converted as a base order request.
			/// The client is required, and its main phone, if any, becomes the contact phone.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateReserveRequest
				Convert(IReserve reserve)
			{
				if (reserve == null)
					throw new ArgumentNullException("reserve");
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve.Table[] tables = reserve.Tables.Select<Brarovo.Front.Api.Data.Organization.Sections.ITable, iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve.Table>(x =>
				{
					// The cache returns no value for tables it does not know; those map to null
					// here and are removed by the Where that follows.
					Guid? restaurantSectionId = PluginContextEx.TablesInRestaurantSectionsCache.TryGetRestaurantSectionId(((IEntity)x).Id);
					if (!restaurantSectionId.HasValue)
						return null;
					return TransportOrdersConverter.FrontOut.Convert(x, restaurantSectionId.Value);
				}).Where<iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve.Table>(x => x != null).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve.Table>();
				// Guid.Empty marks a missing external id. For example, a reserve with an empty
				// ExternalId sends its own id in both id slots.
				Guid entityId = reserve.ExternalId != Guid.Empty ? reserve.ExternalId : ((IEntity)reserve).Id;
				Guid id = ((IEntity)reserve).Id;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateOrderBaseRequest updateOrderBaseRequest = reserve.Order != null ? TransportOrdersConverter.FrontOut.ConvertReserveOrder(reserve.Order) : null;
				// The reserve client goes through the converter that throws on null, so a reserve
				// without a client cannot be converted.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.RegularCustomer client = TransportOrdersConverter.FrontOut.Convert((IClient)reserve.Client);
				int guestsCount = reserve.GuestsCount;
				string comment = reserve.Comment;
				// Minutes are rounded to the nearest whole number with ties to even, the same rule
				// used for delivery durations.
				long totalMinutes = System.Convert.ToInt64(reserve.Duration.TotalMinutes);
				bool shouldRemind = reserve.ShouldRemind;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve.ReserveStatus status = TransportOrdersConverter.FrontOut.Convert(reserve.Status);
				ReserveCancelReason? cancelReason = reserve.CancelReason;
				iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason? transportCancelReason = cancelReason.HasValue ? new iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason?(TransportOrdersConverter.FrontOut.Convert(cancelReason.Value)) : new iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason?();
				DateTime estimatedStartTime = reserve.EstimatedStartTime;
				DateTime guestsComingTime = reserve.GuestsComingTime;
				long unixTime = DateExtensions.ToUnixTime(DateTime.UtcNow);
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Common.TerminalGroup terminalGroup = TransportOrdersConverter.FrontOut.Convert(PluginContextEx.Config.TerminalGroup);
				// The first phone flagged as main is used; with no main phone the phone stays
				// null.
				IPhone mainPhone = reserve.Client.Phones.FirstOrDefault<IPhone>(p => p.IsMain);
				string phone = mainPhone != null ? mainPhone.Value : null;
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateReserveRequest(entityId, id, updateOrderBaseRequest, client, guestsCount, comment, totalMinutes, shouldRemind, status, transportCancelReason, tables, estimatedStartTime, guestsComingTime, unixTime, terminalGroup, phone, reserve.ActivityType);
			}

			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve.Table Convert(
				Brarovo.Front.Api.Data.Organization.Sections.ITable table, Guid restaurantSectionId)
			{
				if (table == null)
					throw new ArgumentNullException("table");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve.Table(table.Id, restaurantSectionId);
			}

			/// <summary>
			/// Only the three listed cancel reasons map; any other value throws.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason Convert(
				ReserveCancelReason cancelReason)
			{
				switch (cancelReason)
				{
					case ReserveCancelReason.Other:
						return iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason.Other;
					case ReserveCancelReason.ClientRefused:
						return iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason.ClientRefused;
					case ReserveCancelReason.ClientNotAppeared:
						return iikoTransport.OrdersService.Contracts.Front.Common.ReserveCancelReason.ClientNotAppeared;
					default:
						throw new InvalidEnumArgumentException("cancelReason", (int)cancelReason, typeof(ReserveCancelReason));
				}
			}

			/// <summary>
			/// Reserve statuses map one to one; any other value throws.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve.ReserveStatus Convert(
				ReserveStatus status)
			{
				switch (status)
				{
					case ReserveStatus.Closed:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve.ReserveStatus.Closed;
					case ReserveStatus.New:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve.ReserveStatus.New;
					case ReserveStatus.Started:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Reserve.ReserveStatus.Started;
					default:
						throw new InvalidEnumArgumentException("status", (int)status, typeof(ReserveStatus));
				}
			}

			/// <summary>
			/// Converts the order attached to a reserve. Cooking items are converted first and
			/// service items are appended after them, so the array order is cooking items then
			/// services. Guests are never split, the order type is optional, and execution data is
			/// always null.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateOrderBaseRequest
				ConvertReserveOrder(IOrder reserveOrder)
			{
				if (reserveOrder == null)
					throw new ArgumentNullException("reserveOrder");
				IConception conception = PluginContextEx.Config.Conception;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Conception transportConception = conception != null ? TransportOrdersConverter.FrontOut.Convert(conception) : null;
				// OfType silently skips items that are not cooking items, unlike the delivery
				// path, which casts every item; the combo lookup follows the same SingleOrDefault
				// rule.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem[] cookingItems = Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(
				 Enumerable.Select<IOrderCookingItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(
				  Enumerable.OfType<IOrderCookingItem>(reserveOrder.Items), item => TransportOrdersConverter.FrontOut.Convert(item, Enumerable.SingleOrDefault<IOrderCombo>(reserveOrder.Combos, c => c.OrderRootItemsByGroups.ContainsValue(item.Id)), reserveOrder.PriceCategory)));
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem[] orderItemArray = Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(
				 Enumerable.Select<IOrderServiceItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(
				  Enumerable.OfType<IOrderServiceItem>(reserveOrder.Items), new Func<IOrderServiceItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(TransportOrdersConverter.FrontOut.Convert)));
				// Concat preserves order, so consumers see every cooking item before any service
				// item.
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem[] items = Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(Enumerable.Concat<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(cookingItems, orderItemArray));
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo[] orderComboArray = Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo>(
				 Enumerable.Select<IOrderCombo, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo>(reserveOrder.Combos, new Func<IOrderCombo, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo>(TransportOrdersConverter.FrontOut.Convert)));
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem[] payments = Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem>(Enumerable.Select<IPaymentItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem>(reserveOrder.Payments, new Func<IPaymentItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem>(TransportOrdersConverter.FrontOut.Convert)));
				IReadOnlyList<IAppliedDiscountItem> appliedDiscounts = reserveOrder.AppliedDiscounts;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem[] discounts = TransportOrdersConverter.FrontOut.Convert((IOrder)reserveOrder, (IReadOnlyList<IDiscountItem>)reserveOrder.Discounts, appliedDiscounts);
				Guid entityId = reserveOrder.Id;
				decimal resultSum = reserveOrder.ResultSum;
				decimal processedPaymentsSum = reserveOrder.ProcessedPaymentsSum;
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateOrderBaseRequest(entityId, resultSum, reserveOrder.Number, reserveOrder.OriginName, TransportOrdersConverter.FrontOut.Convert(reserveOrder.Status), reserveOrder.BillTime, reserveOrder.CloseTime, transportConception,
					new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.GuestsInfo((uint)reserveOrder.EstimatedGuestsCount, false), items,
					orderComboArray, payments, discounts, reserveOrder.OrderType != null ? TransportOrdersConverter.FrontOut.Convert(reserveOrder.OrderType) : null, DateExtensions.ToUnixTime(DateTime.UtcNow), reserveOrder.Revision, TransportOrdersConverter.FrontOut.Convert(PluginContextEx.Config.TerminalGroup), processedPaymentsSum, reserveOrder.StornedOrderId, TransportOrdersConverter.FrontOut.Convert((IIikoCard51OrderInfo)reserveOrder.IikoCard51Info), (iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ExecutionData)null);
			}

			/// <summary>
			/// Packages a reserve error the same way as an order error, but without an error
			/// reason.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.CreateReserveErrorRequest
				Convert(ReserveErrorInfo source)
			{
				if (source == null)
					throw new ArgumentNullException("source");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.CreateReserveErrorRequest(source.ReserveId, TransportOrdersConverter.FrontOut.Convert(source.TerminalGroup), TransportOrdersConverter.FrontOut.Convert(source.Code), source.Message, source.Description, source.Timestamp, source.AdditionalData);
			}

			/// <summary>
			/// Converts a table order. The external id comes from a helper, and the waiter is
			/// optional. A registered client is attached only when the order has exactly one
			/// customer id and that client can be found. Tips come from donations. Split advice is
			/// computed for open orders, and the open time, tab name and price category are added
			/// on top of the fields shared with reserve orders.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateTableOrderRequest Convert(IOrder order)
			{
				if (order == null)
					throw new ArgumentNullException("order");
				Guid externalId = TableOrders.OrderExternalIdHelper.GetExternalId(order);
				Brarovo.Front.Api.Data.Organization.IConception conception = PluginContextEx.Config.Conception;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Conception transportConception = conception != null ? TransportOrdersConverter.FrontOut.Convert(conception) : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem[] cookingItems = Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(
				 Enumerable.Select<IOrderCookingItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(
				  Enumerable.OfType<IOrderCookingItem>(order.Items), i => TransportOrdersConverter.FrontOut.Convert(i, Enumerable.SingleOrDefault<IOrderCombo>(order.Combos, c => c.OrderRootItemsByGroups.ContainsValue(i.Id)), order.PriceCategory)));
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem[] orderItemArray = Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(
				 Enumerable.Select<IOrderServiceItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(
				  Enumerable.OfType<IOrderServiceItem>(order.Items), new Func<IOrderServiceItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(TransportOrdersConverter.FrontOut.Convert)));
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem[] items = Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(Enumerable.Concat<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItem>(cookingItems, orderItemArray));
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo[] orderComboArray = Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo>(
				 Enumerable.Select<IOrderCombo, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo>(order.Combos, new Func<IOrderCombo, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderCombo>(TransportOrdersConverter.FrontOut.Convert)));
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem[] payments = Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem>(Enumerable.Select<IPaymentItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem>(order.Payments, new Func<IPaymentItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PaymentItem>(TransportOrdersConverter.FrontOut.Convert)));
				IReadOnlyList<IAppliedDiscountItem> appliedDiscounts = order.AppliedDiscounts;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem[] discounts = TransportOrdersConverter.FrontOut.Convert((IOrder)order, (IReadOnlyList<IDiscountItem>)order.Discounts, appliedDiscounts);
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsPaymentItem[] tipsPaymentItemArray = Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsPaymentItem>(
				 Enumerable.Select<IPaymentItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsPaymentItem>(order.Donations, new Func<IPaymentItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.TipsPaymentItem>(TransportOrdersConverter.FrontOut.ConvertTips)));
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Employee waiter = null;
				if (order.Waiter != null)
					waiter = TransportOrdersConverter.FrontOut.Convert(order.Waiter);
				IClient client = null;
				string clientPhone = null;
				// Zero or several customer ids leave both client and phone null; a single id that
				// the operations cannot resolve does the same.
				if (order.CustomerIds != null && order.CustomerIds.Count == 1)
				{
					Guid id = Enumerable.Single<Guid>(order.CustomerIds);
					client = PluginContext.Operations.TryGetClientById(id);
					IReadOnlyList<IPhone> phones = client?.Phones;
					// The last phone in the client's list is used, not the one marked main as in
					// the reserve path; an empty list yields null.
					clientPhone = phones != null ? Enumerable.LastOrDefault<IPhone>(phones)?.Value : null;
				}
				Guid entityId = order.Id;
				Guid[] tableIds = Enumerable.ToArray<Guid>(Enumerable.Select<Brarovo.Front.Api.Data.Organization.Sections.ITable, Guid>(order.Tables, x => x.Id));
				decimal resultSum = order.ResultSum;
				decimal processedPaymentsSum = order.ProcessedPaymentsSum;
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateTableOrderRequest(entityId, externalId, tableIds, resultSum, order.Number, order.OriginName, TransportOrdersConverter.FrontOut.Convert(order.Status), order.BillTime, order.CloseTime, transportConception,
					new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.GuestsInfo((uint)order.EstimatedGuestsCount, false), items,
					orderComboArray, payments, discounts, order.OrderType != null ? TransportOrdersConverter.FrontOut.Convert(order.OrderType) : null, DateExtensions.ToUnixTime(DateTime.UtcNow), order.Revision, TransportOrdersConverter.FrontOut.Convert(PluginContextEx.Config.TerminalGroup), client != null ? TransportOrdersConverter.FrontOut.Convert((IClient)client) : null, clientPhone, tipsPaymentItemArray, processedPaymentsSum, order.StornedOrderId, new DateTime?(order.OpenTime), waiter, order.TabName, TransportOrdersConverter.FrontOut.GetSplitOrderBetweenCashRegisters(order), TransportOrdersConverter.FrontOut.Convert((IIikoCard51OrderInfo)order.IikoCard51Info), TransportOrdersConverter.FrontOut.GetPriceCategory(order.PriceCategory));
			}

			/// <summary>
			/// A null price category is passed through as null instead of throwing.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Common.PriceCategory GetPriceCategory(
				IPriceCategory source)
			{
				if (source == null)
					return null;
				return new iikoTransport.OrdersService.Contracts.Front.Common.PriceCategory(source.Id, source.Name);
			}

			/// <summary>
			/// Converts a kitchen order. The transport and storno ids come from the caller rather
			/// than from the order. The order must have a table. The waiter and order type are
			/// optional, and each cooking item becomes a kitchen product or compound item.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateKitchenOrderRequest
				Convert(IKitchenOrder order, Guid? transportOrderId, Guid? stornedOrderId)
			{
				if (order == null)
					throw new ArgumentNullException("order");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.UpdateKitchenOrderRequest(order.Id, transportOrderId, order.Number, order.Table.Id, order.Waiter != null ? TransportOrdersConverter.FrontOut.Convert(order.Waiter) : null, Enumerable.ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderCookingItem>(
				 Enumerable.Select<IKitchenOrderCookingItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderCookingItem>(order.Items, new Func<IKitchenOrderCookingItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderCookingItem>(TransportOrdersConverter.FrontOut.Convert))), order.BaseOrderId, order.OrderType != null ? TransportOrdersConverter.FrontOut.Convert(order.OrderType) : null, order.IsTopCookingPriority, order.CookingPriority, TransportOrdersConverter.FrontOut.Convert(PluginContextEx.Config.TerminalGroup), stornedOrderId, new int?(order.Revision));
			}

			/// <summary>
			/// Items that are not kitchen product items are cast to kitchen compound items, so any
			/// other item kind throws InvalidCastException.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderCookingItem
				Convert(IKitchenOrderCookingItem orderItem)
			{
				if (orderItem == null)
					throw new ArgumentNullException("orderItem");
				return !(orderItem is IKitchenOrderProductItem cookingItem) ? (iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderCookingItem)TransportOrdersConverter.FrontOut.ConvertCompoundOrderItem((IKitchenOrderCompoundItem)orderItem) : TransportOrdersConverter.FrontOut.ConvertProductOrderItem(cookingItem);
			}

			/// <summary>
			/// Converts a kitchen product line with its course, cooking timeline, processing status
			/// and kitchen. A null modifier list stays null rather than becoming an empty array.
			/// Unlike the order-item path, no default-amount lookup is made.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderProductItem
				ConvertProductOrderItem(IKitchenOrderProductItem cookingItem)
			{
				if (cookingItem == null)
					throw new ArgumentNullException("cookingItem");
				string comment = cookingItem.Comment != null && !cookingItem.Comment.Deleted ? cookingItem.Comment.Comment : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ProductSize size = cookingItem.Size != null ? TransportOrdersConverter.FrontOut.Convert(cookingItem.Size) : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse course = TransportOrdersConverter.FrontOut.Convert(cookingItem.Course);
				bool isCookingStarted = cookingItem.IsCookingStarted;
				DateTime printTime = cookingItem.PrintTime;
				DateTime? estimatedCookingBeginTime = cookingItem.EstimatedCookingBeginTime;
				DateTime? processing1BeginTime = cookingItem.Processing1BeginTime;
				DateTime? processing2BeginTime = cookingItem.Processing2BeginTime;
				DateTime? processing3BeginTime = cookingItem.Processing3BeginTime;
				DateTime? processing4BeginTime = cookingItem.Processing4BeginTime;
				DateTime? processingCompleteTime = cookingItem.ProcessingCompleteTime;
				DateTime? serveTime = cookingItem.ServeTime;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderItemProcessingStatus processingStatus = TransportOrdersConverter.FrontOut.Convert(cookingItem.ProcessingStatus);
				TimeSpan? cookingTime = cookingItem.CookingTime;
				// The kitchen must be set, since its id is read directly.
				Guid kitchenId = cookingItem.Kitchen.Id;
				bool deleted = cookingItem.Deleted;
				int serveGroupNumber = cookingItem.ServeGroupNumber;
				Guid baseOrderItemId = cookingItem.BaseOrderItemId;
				decimal amount = cookingItem.Amount;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.Product product = TransportOrdersConverter.FrontOut.Convert(cookingItem.Product);
				IReadOnlyList<IKitchenOrderModifierItem> modifiers = cookingItem.Modifiers;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderModifierItem[] modifierItems = null;
				if (modifiers != null)
					modifierItems = modifiers.Select<IKitchenOrderModifierItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderModifierItem>(new Func<IKitchenOrderModifierItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderModifierItem>(TransportOrdersConverter.FrontOut.Convert)).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderModifierItem>();
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderProductItem(
				 course,
				 isCookingStarted,
				 printTime,
				 estimatedCookingBeginTime,
				 processing1BeginTime,
				 processing2BeginTime,
				 processing3BeginTime,
				 processing4BeginTime,
				 processingCompleteTime,
				 serveTime,
				 processingStatus,
				 cookingTime,
				 kitchenId,
				 size,
				 deleted,
				 serveGroupNumber,
				 comment,
				 baseOrderItemId,
				 amount,
				 product,
				 modifierItems);
			}

			/// <summary>
			/// Converts a kitchen compound line. The secondary component is optional, the template
			/// converter accepts null, and every common modifier becomes a kitchen modifier.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderCompoundItem
				ConvertCompoundOrderItem(IKitchenOrderCompoundItem cookingItem)
			{
				if (cookingItem == null)
					throw new ArgumentNullException("cookingItem");
				string comment = cookingItem.Comment != null && !cookingItem.Comment.Deleted ? cookingItem.Comment.Comment : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ProductSize size = cookingItem.Size != null ? TransportOrdersConverter.FrontOut.Convert(cookingItem.Size) : null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderCompoundItemComponent primaryComponent = TransportOrdersConverter.FrontOut.Convert(cookingItem.PrimaryComponent);
				iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderCompoundItemComponent secondaryComponent = cookingItem.SecondaryComponent != null ? TransportOrdersConverter.FrontOut.Convert(cookingItem.SecondaryComponent) : null;
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderCompoundItem(TransportOrdersConverter.FrontOut.Convert(cookingItem.Course), cookingItem.IsCookingStarted, cookingItem.PrintTime, cookingItem.EstimatedCookingBeginTime, cookingItem.Processing1BeginTime, cookingItem.Processing2BeginTime, cookingItem.Processing3BeginTime, cookingItem.Processing4BeginTime, cookingItem.ProcessingCompleteTime, cookingItem.ServeTime, TransportOrdersConverter.FrontOut.Convert(cookingItem.ProcessingStatus), cookingItem.CookingTime, cookingItem.Kitchen.Id, size, cookingItem.Deleted, cookingItem.ServeGroupNumber, comment, cookingItem.BaseOrderItemId, TransportOrdersConverter.FrontOut.Convert(cookingItem.Template), primaryComponent, secondaryComponent, cookingItem.CommonModifiers.Select<IKitchenOrderModifierItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderModifierItem>(m => TransportOrdersConverter.FrontOut.Convert(m)).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderModifierItem>());
			}

			/// <summary>
			/// The component amount is widened to decimal for the contract, and its modifiers are
			/// converted one by one.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderCompoundItemComponent
				Convert(IKitchenOrderCompoundItemComponent compoundItemComponent)
			{
				if (compoundItemComponent == null)
					throw new ArgumentNullException("compoundItemComponent");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderCompoundItemComponent(TransportOrdersConverter.FrontOut.Convert(compoundItemComponent.Product), (decimal)compoundItemComponent.Amount, compoundItemComponent.Modifiers.Select<IKitchenOrderModifierItem, iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderModifierItem>(m => TransportOrdersConverter.FrontOut.Convert(m)).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderModifierItem>());
			}

			/// <summary>
			/// Kitchen modifiers keep their amount as given, with no division by the parent amount
			/// as in the order-item modifier converter. The kitchen must be set, and the separate
			/// flag is wrapped as a nullable value.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderModifierItem
				Convert(IKitchenOrderModifierItem modifierOrderItem)
			{
				if (modifierOrderItem == null)
					throw new ArgumentNullException("modifierOrderItem");
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderModifierItem(modifierOrderItem.Amount, modifierOrderItem.AmountIndependentOfParentAmount, TransportOrdersConverter.FrontOut.Convert(modifierOrderItem.Product), modifierOrderItem.Kitchen.Id, modifierOrderItem.Deleted, modifierOrderItem.EstimatedCookingBeginTime, modifierOrderItem.Processing1BeginTime, modifierOrderItem.Processing2BeginTime, modifierOrderItem.Processing3BeginTime, modifierOrderItem.Processing4BeginTime, modifierOrderItem.ProcessingCompleteTime, modifierOrderItem.ServeTime, TransportOrdersConverter.FrontOut.Convert(modifierOrderItem.ProcessingStatus), modifierOrderItem.CookingTime, new bool?(modifierOrderItem.IsSeparate), modifierOrderItem.BaseOrderModifierId);
			}

			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse
				Convert(OrderItemCourse course)
			{
				// Courses map one to one from Unspecified and Vip through Tenth; any other value
				// throws.
				switch (course)
				{
					case OrderItemCourse.Unspecified:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.Unspecified;
					case OrderItemCourse.Vip:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.Vip;
					case OrderItemCourse.First:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.First;
					case OrderItemCourse.Second:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.Second;
					case OrderItemCourse.Third:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.Third;
					case OrderItemCourse.Fourth:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.Fourth;
					case OrderItemCourse.Fifth:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.Fifth;
					case OrderItemCourse.Sixth:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.Sixth;
					case OrderItemCourse.Seventh:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.Seventh;
					case OrderItemCourse.Eighth:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.Eighth;
					case OrderItemCourse.Ninth:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.Ninth;
					case OrderItemCourse.Tenth:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.OrderItemCourse.Tenth;
					default:
						throw new InvalidEnumArgumentException("course", (int)course, typeof(OrderItemCourse));
				}
			}

			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderItemProcessingStatus
				Convert(KitchenOrderItemProcessingStatus processingStatus)
			{
				// Processing stages map one to one; any other value throws.
				switch (processingStatus)
				{
					case KitchenOrderItemProcessingStatus.NotStarted:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderItemProcessingStatus.NotStarted;
					case KitchenOrderItemProcessingStatus.InProgressStage1:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderItemProcessingStatus.InProgressStage1;
					case KitchenOrderItemProcessingStatus.InProgressStage2:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderItemProcessingStatus.InProgressStage2;
					case KitchenOrderItemProcessingStatus.InProgressStage3:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderItemProcessingStatus.InProgressStage3;
					case KitchenOrderItemProcessingStatus.InProgressStage4:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderItemProcessingStatus.InProgressStage4;
					case KitchenOrderItemProcessingStatus.Complete:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderItemProcessingStatus.Complete;
					case KitchenOrderItemProcessingStatus.Served:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.KitchenOrder.KitchenOrderItemProcessingStatus.Served;
					default:
						throw new InvalidEnumArgumentException("processingStatus", (int)processingStatus, typeof(KitchenOrderItemProcessingStatus));
				}
			}

			/// <summary>
			/// Split advice is asked for only while the order is New or Bill; closed and deleted
			/// orders get null. Any exception from the check also yields null, so a failed check
			/// never stops the table order from being converted.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.SplitOrderBetweenCashRegisters?
				GetSplitOrderBetweenCashRegisters(IOrder order)
			{
				iikoTransport.OrdersService.Contracts.Front.Outcoming.SplitOrderBetweenCashRegisters? split;
				try
				{
					if (order.Status == OrderStatus.New || order.Status == OrderStatus.Bill)
						split = TransportOrdersConverter.FrontOut.Convert(PluginContext.Operations.NeedToSplitOrderBeforePayment(order).CheckSplitRequiredResult);
					else
						split = null;
				}
				catch (Exception)
				{
					split = null;
				}
				return split;
			}

			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.SplitOrderBetweenCashRegisters
				Convert(CheckSplitRequiredResult source)
			{
				// Each check result maps to the matching split value; unlisted results throw, and
				// that exception is absorbed by GetSplitOrderBetweenCashRegisters.
				switch (source)
				{
					case CheckSplitRequiredResult.CheckSplitNotRequired:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.SplitOrderBetweenCashRegisters.No;
					case CheckSplitRequiredResult.CheckSplitRequiredAutomatic:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.SplitOrderBetweenCashRegisters.RequiredAutomatic;
					case CheckSplitRequiredResult.CheckSplitRequiredManual:
						return iikoTransport.OrdersService.Contracts.Front.Outcoming.SplitOrderBetweenCashRegisters.RequiredManual;
					default:
						throw new InvalidEnumArgumentException("source", (int)source, typeof(CheckSplitRequiredResult));
				}
			}

			/// <summary>
			/// The coupon number is null when there is no coupon, and an empty list of manual
			/// conditions is sent as null rather than an empty array.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.IikoCard5Info
				Convert(IIikoCard51OrderInfo source)
			{
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.IikoCard5Info(source.Coupon?.Number, source.AppliedManualConditions.Any<Guid>() ? source.AppliedManualConditions.ToArray<Guid>() : null);
			}

			/// <summary>
			/// A live item yields null. A deleted item must name its deletion method, otherwise
			/// ApplicationException aborts the conversion of the whole order.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ItemDeletedInfo
				ConvertDeletedInfo(IOrderRootItem item)
			{
				if (item == null)
					throw new ArgumentNullException("item");
				if (!item.Deleted)
					return null;
				if (item.DeletionMethod != null)
					return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ItemDeletedInfo(TransportOrdersConverter.FrontOut.Convert((IDeletionMethod)item.DeletionMethod));
				throw new ApplicationException("IOrderRootItem.DeletionMethod can't be null if IOrderRootItem.Deleted == true");
			}

			/// <summary>
			/// Converts an applied discount with its real sum. For a selectively applied discount,
			/// the affected positions are the union of product, modifier and compound component ids
			/// from the selective settings. Per-position sums are taken from
			/// DiscountSumByOrderItemId for those positions only. When the discount is not
			/// selective, or no settings are found, both position arrays are null.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem
				ConvertAppliedDiscounts(IOrder delivery, IAppliedDiscountItem appliedDiscountItem)
			{
				if (appliedDiscountItem == null)
					throw new ArgumentNullException("appliedDiscountItem");
				Guid[] selectivePositions = null;
				IDiscountItem discount = appliedDiscountItem.Discount;
				decimal discountSum = appliedDiscountItem.DiscountSum;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PositionWithSum[] selectivePositionsWithSum = null;
				if (discount.IsSelectivelyApplied)
				{
					ISelectiveDiscountItemSettings byDiscountItem = PluginContext.Operations.TryGetSelectiveDiscountItemSettings(delivery, discount);
					if (byDiscountItem != null)
					{
						// Union removes duplicate ids while keeping the first occurrence, so
						// products come first, then modifiers, then components.
						selectivePositions = byDiscountItem.Products.Select<IOrderProductItem, Guid>(p => p.Id).Union<Guid>(byDiscountItem.Modifiers.Select<IOrderModifierItem, Guid>(m => m.Id)).Union<Guid>(byDiscountItem.CompoundItemComponents.Select<IOrderCompoundItemComponent, Guid>(m => m.Id)).ToArray<Guid>();
						// Sums for ids outside the selective positions are dropped, and positions
						// without a sum entry are left out of this list. For example, positions
						// {p1, m1} and sums {p1: 10, x: 5} give [(p1, 10)].
						selectivePositionsWithSum = appliedDiscountItem.DiscountSumByOrderItemId.Where<KeyValuePair<Guid, decimal>>(kvp => selectivePositions.Contains<Guid>(kvp.Key)).Select<KeyValuePair<Guid, decimal>, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PositionWithSum>(kvp => new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PositionWithSum(kvp.Key, kvp.Value)).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PositionWithSum>();
					}
				}
				PluginContextEx.Log.Info(string.Format("DiscountItem: Sum={0}, TypeName={1}, ", discountSum, discount.DiscountType.Name) + string.Format("IsSelectivelyApplied={0}", discount.IsSelectivelyApplied));
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem(TransportOrdersConverter.FrontOut.Convert(discount.DiscountType), discountSum, selectivePositions, selectivePositionsWithSum);
			}

			/// <summary>
			/// Builds the entry for a discount that exists on the order but was not applied. It
			/// uses the same selective position lookup as the applied case, but the discount sum
			/// and every position sum are zero, so consumers still see which positions the discount
			/// covers.
			/// </summary>
			public static iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem
				ConvertZeroDiscounts(IOrder delivery, IDiscountItem discountItem)
			{
				if (discountItem == null)
					throw new ArgumentNullException("discountItem");
				Guid[] selectivePositions = null;
				iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PositionWithSum[] selectivePositionsWithSum = null;
				// The int zero is passed both as the item sum and as each position's sum.
				int zeroSum = 0;
				if (discountItem.IsSelectivelyApplied)
				{
					ISelectiveDiscountItemSettings byDiscountItem = PluginContext.Operations.TryGetSelectiveDiscountItemSettings(delivery, discountItem);
					if (byDiscountItem != null)
					{
						selectivePositions = byDiscountItem.Products.Select<IOrderProductItem, Guid>(p => p.Id).Union<Guid>(byDiscountItem.Modifiers.Select<IOrderModifierItem, Guid>(m => m.Id)).Union<Guid>(byDiscountItem.CompoundItemComponents.Select<IOrderCompoundItemComponent, Guid>(m => m.Id)).ToArray<Guid>();
						selectivePositionsWithSum = selectivePositions.Select<Guid, iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PositionWithSum>(positionId => new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PositionWithSum(positionId, zeroSum)).ToArray<iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.PositionWithSum>();
					}
				}
				PluginContextEx.Log.Info(string.Format("DiscountItem: Sum={0}, TypeName={1}, ", zeroSum, discountItem.DiscountType.Name) + string.Format("IsSelectivelyApplied={0}", discountItem.IsSelectivelyApplied));
				return new iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.DiscountItem(TransportOrdersConverter.FrontOut.Convert(discountItem.DiscountType), zeroSum, selectivePositions, selectivePositionsWithSum);
			}

			/// <summary>
			/// Gives the finer status for the customer view. New becomes WaitCooking, while
			/// CookingStarted and CookingCompleted stay distinct, unlike the coarse mapping.
			/// Waiting and ReadyForDispatch still merge into Waiting. Unlisted values throw.
			/// </summary>
			private static iikoTransport.OrdersService.Contracts.Front.Common.ClientDeliveryStatus
				ConvertClientStatus(DeliveryStatus deliveryStatus)
			{
				switch (deliveryStatus)
				{
					case DeliveryStatus.Unconfirmed:
						return iikoTransport.OrdersService.Contracts.Front.Common.ClientDeliveryStatus.Unconfirmed;
					case DeliveryStatus.New:
						return iikoTransport.OrdersService.Contracts.Front.Common.ClientDeliveryStatus.WaitCooking;
					case DeliveryStatus.CookingStarted:
						return iikoTransport.OrdersService.Contracts.Front.Common.ClientDeliveryStatus.CookingStarted;
					case DeliveryStatus.CookingCompleted:
						return iikoTransport.OrdersService.Contracts.Front.Common.ClientDeliveryStatus.CookingCompleted;
					case DeliveryStatus.Waiting:
					case DeliveryStatus.ReadyForDispatch:
						return iikoTransport.OrdersService.Contracts.Front.Common.ClientDeliveryStatus.Waiting;
					case DeliveryStatus.OnWay:
						return iikoTransport.OrdersService.Contracts.Front.Common.ClientDeliveryStatus.OnWay;
					case DeliveryStatus.Delivered:
						return iikoTransport.OrdersService.Contracts.Front.Common.ClientDeliveryStatus.Delivered;
					case DeliveryStatus.Closed:
						return iikoTransport.OrdersService.Contracts.Front.Common.ClientDeliveryStatus.Closed;
					case DeliveryStatus.Cancelled:
						return iikoTransport.OrdersService.Contracts.Front.Common.ClientDeliveryStatus.Cancelled;
					default:
						throw new InvalidEnumArgumentException("deliveryStatus", (int)deliveryStatus, typeof(DeliveryStatus));
				}
			}
		}
	}
}
