/*
 * Applies incoming change commands to an existing order through PluginContext.Operations, then
 * usually queues an upload of the updated delivery order, tagged with the request's correlation
 * id. Most processors share one shape: Process checks its arguments and hands off to a private
 * method. That method loads the order and credentials, applies the change either directly or
 * through an edit session submitted in one call, and then uploads. ChangeSetExtensions supplies
 * predicates on a change set that return false when it is null. OrderExternalChangeNotifier
 * reports added or removed external-data keys for an order, which it finds either as a delivery
 * order or as any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder;
using iikoTransport.Utils;
using Brarovo.Framework.Common;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Framework;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using ChequeAdditionalInfo = Brarovo.Front.Api.Data.Payments.ChequeAdditionalInfo;
using ExternalData = iikoTransport.OrdersService.Contracts.Front.Outcoming.Order.ExternalData;
using IPaymentItem = Brarovo.Front.Api.Data.Payments.IPaymentItem;

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Reassigns a delivery order to the user whose id is in the request, as a direct operation
	/// with no edit session.
	/// </summary>
	public sealed class ChangeDeliveryOperatorProcessor : CommandProcessor<ChangeDeliveryOperatorRequest>
	{
		public ChangeDeliveryOperatorProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		protected override void Process(ChangeDeliveryOperatorRequest request, CommandContextLogger log)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}
			this.ChangeOperator(request, log);
		}

		private void ChangeOperator(ChangeDeliveryOperatorRequest request, CommandContextLogger log)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}
			IDeliveryOrder requiredDeliveryOrder = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			ICredentials credentials = PluginContext.Operations.GetCredentials();
			IUser deliveryOperator = PluginContext.Operations.GetUserById(request.OperatorId);
			PluginContext.Operations.ChangeDeliveryOperator(requiredDeliveryOrder, deliveryOperator, credentials);
			// The upload runs only after ChangeDeliveryOperator returns, so an exception from the
			// change leaves nothing queued.
			base.MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
		}
	}
}

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Converts the request's delivery point into an address and writes both the address and its
	/// coordinates to the delivery order.
	/// </summary>
	public sealed class ChangeDeliveryPointProcessor : CommandProcessor<ChangeDeliveryPointRequest>
	{
		public ChangeDeliveryPointProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		protected override void Process(ChangeDeliveryPointRequest request, CommandContextLogger log)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}
			this.ChangeDeliveryPoint(request, log);
		}

		private void ChangeDeliveryPoint(ChangeDeliveryPointRequest request, CommandContextLogger log)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}
			IEditSession editSession = PluginContext.Operations.CreateEditSession();
			ICredentials credentials = PluginContext.Operations.GetCredentials();
			// The converted address is used in two ways: as an AddressDto for the address change,
			// and as is for the latitude and longitude.
			AddressConvertResult addressConvertResult = this.addressConverter.Convert(request.NewDeliveryPoint, request.AutoCreateStreet);
			AddressDto address = OrderConverter.Convert(addressConvertResult.Address);
			IDeliveryOrder requiredDeliveryOrder = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			// Sum and discounts are logged on both sides of the submit, so any effect the new
			// address has on them shows in the log.
			log.LogSumAndDiscounts(requiredDeliveryOrder, "before ChangeDeliveryPointProcessor");
			editSession.ChangeDeliveryAddress(address, requiredDeliveryOrder);
			editSession.ChangeDeliveryLocation(addressConvertResult.Address.Latitude, addressConvertResult.Address.Longitude, requiredDeliveryOrder);
			// Both the address edit and the location edit go out in this single SubmitChanges
			// call, and neither is applied before it.
			PluginContext.Operations.SubmitChanges(editSession, credentials);
			log.LogSumAndDiscounts(requiredDeliveryOrder, "after ChangeDeliveryPointProcessor");
			base.MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
		}

		private readonly AddressConverter addressConverter = new AddressConverter();
	}
}

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Replaces the comment of a delivery order by direct call, then queues the upload.
	/// </summary>
	public sealed class ChangeDeliveryCommentProcessor : CommandProcessor<ChangeDeliveryCommentRequest>
	{
		public ChangeDeliveryCommentProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		protected override void Process(ChangeDeliveryCommentRequest request, CommandContextLogger log)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}
			this.ChangeComment(request, log);
		}

		private void ChangeComment(ChangeDeliveryCommentRequest request, CommandContextLogger log)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}
			IDeliveryOrder requiredDeliveryOrder = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			ICredentials credentials = PluginContext.Operations.GetCredentials();
			PluginContext.Operations.ChangeDeliveryComment(request.Comment, requiredDeliveryOrder, credentials);
			base.MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
		}
	}
}

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Sets the expected deliver time of a delivery order from NewCompleteBefore, then queues the
	/// upload.
	/// </summary>
	public sealed class ChangeOrderDeliveryTimeProcessor : CommandProcessor<ChangeCompleteBeforeRequest>
	{
		public ChangeOrderDeliveryTimeProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		protected override void Process(ChangeCompleteBeforeRequest request, CommandContextLogger log)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}
			this.ChangeCompleteBefore(request, log);
		}

		private void ChangeCompleteBefore(ChangeCompleteBeforeRequest request, CommandContextLogger log)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}
			IDeliveryOrder requiredDeliveryOrder = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			ICredentials credentials = PluginContext.Operations.GetCredentials();
			PluginContext.Operations.ChangeDeliveryExpectedDeliverTime(request.NewCompleteBefore, requiredDeliveryOrder, credentials);
			base.MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
		}
	}
}

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Replaces an order's payments and tips. The work runs under WithRetry, and failures are
	/// logged with their messages flattened before being rethrown.
	/// </summary>
	public class ChangePaymentsProcessor : CommandProcessor<ChangePaymentsRequest>
	{
		public ChangePaymentsProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		/// <summary>
		/// order and deliveryOrder are assigned inside the delegate and read after it, so the
		/// notifications after the operation see whatever the last run of the delegate loaded.
		/// </summary>
		private void ProcessChangePayments(ChangePaymentsRequest request, CommandContextLogger log)
		{
			IOrder order = null;
			IDeliveryOrder deliveryOrder = null;
			PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(delegate(IOperationService operationService)
			{
				order = PluginContext.Operations.GetRequiredOrder(request.OrderId);
				deliveryOrder = (order as IDeliveryOrder);
				if (deliveryOrder != null)
				{
					log.LogSumAndDiscounts(deliveryOrder, "before ChangePaymentsProcessor");
				}
				// Nothing needs doing when the order and the request both have no payments, the
				// order has no donations, and Tips is null or empty. The return exits only the
				// delegate, so the notifications and upload below still run.
				if (!order.Payments.Any<IPaymentItem>() && !request.Payments.Any<Payment>() && !order.Donations.Any<IPaymentItem>())
				{
					if (request.Tips == null)
					{
						return;
					}
					if (!request.Tips.Any<TipsPayment>())
					{
						return;
					}
				}
				ICredentials credentials = operationService.GetCredentials();
				IEditSession editSession = operationService.CreateEditSession();
				// Stages the payment changes in the edit session and returns the new payment
				// stubs. ProcessPrepayments needs those stubs once they are submitted.
				IList<INewPaymentItemStub> payments = this.orderConverter.ChangePayments(operationService, editSession, order, request.Payments, credentials);
				// The submit and the prepayment step run only when staging produced changes,
				// because ProcessPrepayments needs the entities returned by SubmitChanges.
				if (editSession.HasChanges)
				{
					ISubmittedEntities submittedEntities = operationService.SubmitChanges(editSession, credentials);
					this.orderConverter.ProcessPrepayments(operationService, payments, order, credentials, submittedEntities);
				}
				// Every existing donation is deleted before request.Tips is added. Tips are
				// therefore replaced rather than merged: an order holding two tips, with one tip
				// in the request, ends with one.
				IReadOnlyList<IPaymentItem> donations = order.Donations;
				if (donations != null && donations.Any<IPaymentItem>())
				{
					log.Info(string.Format("Deleting {0} tips in order {1}", order.Donations.Count, order.Id));
					foreach (IPaymentItem donation in order.Donations)
					{
						operationService.DeleteDonation(order, donation, credentials);
					}
				}
				this.orderConverter.AddDonations(operationService, request.OrderId, request.Tips, order, credentials);
				log.Info(string.Format("Changes were submited for order {0}.", order.Id));
			});
			// Delivery orders get logging, a front notification carrying the number and expected
			// deliver time, and a queue upload. Other orders get only a change notification and no
			// upload.
			if (deliveryOrder != null)
			{
				log.LogSumAndDiscounts(deliveryOrder, "after ChangePaymentsProcessor");
				PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(deliveryOrder.Number, deliveryOrder.ExpectedDeliverTime);
				base.MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
				return;
			}
			PluginContextEx.OrderOperationsNotifier.PostChangeOrderNotificationToFront(order.Number);
		}

		protected override void Process(ChangePaymentsRequest request, CommandContextLogger log)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}
			try
			{
				// The whole of ProcessChangePayments is handed to WithRetry, with
				// EntityModifiedException as the listed type, so any re-run starts again from
				// GetRequiredOrder.
				WithRetry.Do(delegate()
				{
					this.ProcessChangePayments(request, log);
				}, 2, null, new Type[]
				{
					typeof(EntityModifiedException)
				});
			}
			catch (Exception ex)
			{
				string errorMessage;
				// The check is on the exact type, so a subclass of AggregateException uses its own
				// Message. For an AggregateException, the distinct inner messages are joined with
				// commas: inner messages "A", "A", "B" give "A,B".
				if (ex.GetType() == typeof(AggregateException))
				{
					AggregateException aggregateException = ex as AggregateException;
					if (aggregateException == null)
					{
						errorMessage = null;
					}
					else
					{
						errorMessage = (from inner in aggregateException.InnerExceptions
						select inner.Message).Distinct<string>().Join(",");
					}
				}
				else
				{
					errorMessage = ex.Message;
				}
				log.Error("Error while processing ChangePaymentsRequest: " + errorMessage, null);
				// A bare throw after logging keeps the original exception and its stack trace.
				throw;
			}
		}

		private readonly OrderConverter orderConverter = new OrderConverter();
	}
}

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Switches a delivery order between delivery by client and delivery by courier. Courier
	/// requests also carry a delivery point, which is converted to an address. Any other request
	/// subtype throws ArgumentOutOfRangeException.
	/// </summary>
	public sealed class ChangeServiceTypeProcessor : CommandProcessor<ChangeServiceTypeRequest>
	{
		public ChangeServiceTypeProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		protected override void Process(ChangeServiceTypeRequest request, CommandContextLogger log)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}
			if (!(request is ChangeServiceTypeDeliveryByClient))
			{
				ChangeServiceTypeDeliveryByCourier changeServiceTypeDeliveryByCourier = request as ChangeServiceTypeDeliveryByCourier;
				if (changeServiceTypeDeliveryByCourier == null)
				{
					throw new ArgumentOutOfRangeException("request");
				}
				AddressDto address = OrderConverter.Convert(this.addressConverter.Convert(changeServiceTypeDeliveryByCourier.DeliveryPoint, changeServiceTypeDeliveryByCourier.AutoCreateStreet).Address);
				ChangeServiceTypeProcessor.ChangeOrderType(request, OrderServiceTypes.DeliveryByCourier, log, address);
			}
			else
			{
				ChangeServiceTypeProcessor.ChangeOrderType(request, OrderServiceTypes.DeliveryByClient, log, null);
			}
			// Reached after either branch, so both service types queue the upload.
			base.MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
		}

		/// <summary>
		/// Resolves the order type for the service type and throws if none is found. It then sets
		/// the type, the address and, for delivery by client, the courier flag, all in one edit
		/// session.
		/// </summary>
		private static void ChangeOrderType(ChangeServiceTypeRequest request, OrderServiceTypes orderServiceType, CommandContextLogger log, AddressDto address = null)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			if (log == null)
			{
				throw new ArgumentNullException("log");
			}
			IDeliveryOrder requiredDeliveryOrder = PluginContext.Operations.GetRequiredDeliveryOrder(request.OrderId);
			IOrderType orderType = CashServerEntityHelper.GetOrderType(orderServiceType);
			if (orderType == null)
			{
				throw new Exception(string.Format("Unable to find orderType by orderServiceType {0}.", orderServiceType));
			}
			log.Info("Requested orderServiceType: " + request.GetType().Name + ". Resolved orderType: " + orderType.Name + "." + string.Format("Resolved orderServiceType: {0}", orderType.OrderServiceType));
			IEditSession editSession = PluginContext.Operations.CreateEditSession();
			editSession.SetOrderType(orderType, requiredDeliveryOrder);
			// Runs for both service types; for delivery by client, address is null here.
			editSession.ChangeDeliveryAddress(address, requiredDeliveryOrder);
			if (orderServiceType == OrderServiceTypes.DeliveryByClient)
			{
				// Applies only to delivery by client: ChangeDeliveryCourier is staged with false
				// and no courier, in the same session as the type change.
				editSession.ChangeDeliveryCourier(false, requiredDeliveryOrder, null);
			}
			ICredentials credentials = PluginContext.Operations.GetCredentials();
			PluginContext.Operations.SubmitChanges(editSession, credentials);
		}

		private readonly AddressConverter addressConverter = new AddressConverter();
	}
}

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Each predicate returns false for a null change set, so callers can test optional parts
	/// without checking for null first.
	/// </summary>
	public static class ChangeSetExtensions
	{
		public static bool HasDiscounts(this ChangeSet changeSet)
		{
			// True when DiscountsInfo exists and either has discount entries or carries a card. A
			// card with no discounts still counts.
			return ((changeSet != null) ? changeSet.DiscountsInfo : null) != null && (changeSet.DiscountsInfo.Discounts.NotNullAndAny<Discount>() || changeSet.DiscountsInfo.Card != null);
		}

		public static bool HasItems(this ChangeSet changeSet)
		{
			return changeSet != null && changeSet.Items.NotNullAndAny<OrderItem>();
		}

		public static bool HasCombos(this ChangeSet changeSet)
		{
			return changeSet != null && changeSet.Combos.NotNullAndAny<Combo>();
		}

		public static bool HasPayments(this ChangeSet changeSet)
		{
			return changeSet != null && changeSet.Payments.NotNullAndAny<Payment>();
		}

		public static bool HasApplicableManualConditions(this ChangeSet changeSet)
		{
			return changeSet != null && changeSet.IikoCard5Info.HasApplicableManualConditions();
		}

		/// <summary>
		/// Shared by the ChangeSet overload, which passes its IikoCard5Info (possibly null) here.
		/// </summary>
		public static bool HasApplicableManualConditions(this IikoCard5Info iikoCard5Info)
		{
			return iikoCard5Info != null && iikoCard5Info.ApplicableManualConditions.NotNullAndAny<Guid>();
		}
	}
}

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Pays an open order. For courier delivery orders that are Arrived or ReadyForCourier, it then
	/// records delivery and close times. Delivery orders always queue an upload.
	/// </summary>
	public sealed class CloseOrderProcessor : CommandProcessor<CloseOrderRequest>
	{
		public CloseOrderProcessor(IMessagesQueueManager messagesQueueManager) : base(messagesQueueManager)
		{
		}

		protected override void Process(CloseOrderRequest request, CommandContextLogger log)
		{
			log.Info("Start closing order.");
			try
			{
				IOrder requiredOrder = PluginContext.Operations.GetRequiredOrder(request.OrderId);
				IDeliveryOrder deliveryOrder = requiredOrder as IDeliveryOrder;
				if (deliveryOrder != null)
				{
					log.LogSumAndDiscounts(deliveryOrder, "before CloseOrderProcessor");
				}
				ICredentials credentials = PluginContext.Operations.GetCredentials();
				ChequeAdditionalInfo chequeAdditionalInfo = null;
				if (request.ChequeAdditionalInfo != null)
				{
					// Copied into the payments-side type only when the request has one; otherwise
					// PayOrder receives null.
					chequeAdditionalInfo = new ChequeAdditionalInfo(request.ChequeAdditionalInfo.NeedReceipt, request.ChequeAdditionalInfo.Phone, request.ChequeAdditionalInfo.Email, request.ChequeAdditionalInfo.SettlementPlace);
				}
				bool paid = false;
				// An order that is already closed is not paid again, so a repeated close request
				// skips PayOrder; paid records whether payment happened.
				if (requiredOrder.Status != OrderStatus.Closed)
				{
					PluginContext.Operations.PayOrder(requiredOrder, false, credentials, chequeAdditionalInfo);
					paid = true;
				}
				if (deliveryOrder != null)
				{
					if (paid)
					{
						// After payment the delivery order is reloaded by id, so the status checks
						// below see the state after payment. If the order was not paid, the
						// instance loaded first is used.
						deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(request.OrderId);
					}
					if (requiredOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier && (deliveryOrder.DeliveryStatus == DeliveryStatus.Arrived || deliveryOrder.DeliveryStatus == DeliveryStatus.ReadyForCourier))
					{
						DateTime now = DateTime.Now;
						IEditSession editSession = PluginContext.Operations.CreateEditSession();
						if (deliveryOrder.DeliveryStatus == DeliveryStatus.Arrived)
						{
							// The actual deliver time is the request's date capped at now, or now
							// if the date is null. With now at 14:00, a DeliveryDate of 15:30
							// becomes 14:00, and 13:10 stays 13:10.
							DateTime actualDeliverTime = (request.DeliveryDate ?? now);
							actualDeliverTime = ((actualDeliverTime <= now) ? actualDeliverTime : now);
							editSession.SetDeliveryDelivered(deliveryOrder);
							editSession.ChangeDeliveryActualDeliverTime(actualDeliverTime, deliveryOrder);
						}
						// The close time is set for both Arrived and ReadyForCourier; only Arrived
						// is also marked delivered with an actual deliver time.
						editSession.SetDeliveryCloseTime(now, deliveryOrder);
						PluginContext.Operations.SubmitChanges(editSession, credentials);
						log.LogSumAndDiscounts(deliveryOrder, "after CloseOrderProcessor");
					}
					// Queued for every delivery order, whether or not the status edit above ran.
					base.MessagesQueueManager.UploadDeliveryOrderUpdate(request.OrderId, log.CorrelationId);
				}
			}
			catch (PaymentActionFailedException ex)
			{
				log.Warn(string.Format("Can not close order: [OrderId: {0}, PaymentActionFailedException: {1} Reason: {2}]", request.OrderId, ex.Message, ex.Reason));
				// Rethrown as a new exception whose message has the Reason appended; the original
				// stack trace is not carried over. The catch below does not intercept this throw,
				// because sibling catch clauses do not handle each other's exceptions.
				throw new PaymentActionFailedException(ex.Message + string.Format(" Reason: {0}", ex.Reason), false);
			}
			catch (Exception ex)
			{
				// Any other failure is logged with the whole request serialized to JSON and then
				// rethrown unchanged.
				log.Warn(string.Format("Can not close order: [Request: {0}, Exception: {1}].", request.ToJson<CloseOrderRequest>(), ex));
				throw;
			}
			// Logged only when closing completes without an exception.
			log.Info(string.Format("Finish closing order: [OrderId: {0}].", request.OrderId));
		}
	}
}

namespace Brarovo.Front.Api.Transport.UpdateOrder
{
	/// <summary>
	/// Sends external-data changes of an order to the messages queue. It needs the order to exist
	/// as a delivery order or as any order.
	/// </summary>
	public sealed class OrderExternalChangeNotifier
	{
		public OrderExternalChangeNotifier(IMessagesQueueManager messagesQueueManager)
		{
			if (messagesQueueManager == null)
			{
				throw new ArgumentNullException("messagesQueueManager");
			}
			this.messagesQueueManager = messagesQueueManager;
		}

		public void OrderExternalDataUpdated(Guid orderId, string[] keys)
		{
			IOrder deliveryOrTableOrder = OrderExternalChangeNotifier.GetDeliveryOrTableOrder(orderId);
			// Each key is looked up on the order, and pairs whose value is null or whitespace are
			// dropped. With keys ["a", "b"] and only "a" having a value, a single ExternalData for
			// "a" is uploaded.
			ExternalData[] values = (from keyValue in keys.Select((string key) => new ValueTuple<string, string>(key, PluginContext.Operations.TryGetOrderExternalDataByKey(deliveryOrTableOrder, key)))
				where !string.IsNullOrWhiteSpace(keyValue.Item2)
				select new ExternalData(keyValue.Item1, keyValue.Item2)).ToArray<ExternalData>();
			this.messagesQueueManager.UploadOrderExternalDataUpdated(deliveryOrTableOrder.Id, values);
		}

		public void OrderExternalDataDeleted(Guid orderId, string[] keys)
		{
			// Keys are passed as given, without a lookup. The order must still exist, or
			// GetDeliveryOrTableOrder throws.
			this.messagesQueueManager.UploadOrderExternalDataDeleted(OrderExternalChangeNotifier.GetDeliveryOrTableOrder(orderId).Id, keys);
		}

		private static IOrder GetDeliveryOrTableOrder(Guid orderId)
		{
			// Tries the id as a delivery order first and falls back to a general order lookup. If
			// both are null, it logs the message at info level and throws
			// InvalidOperationException.
			IDeliveryOrder deliveryOrder = PluginContext.Operations.TryGetDeliveryOrderById(orderId);
			IOrder order = deliveryOrder ?? PluginContext.Operations.TryGetOrderById(orderId);
			if (order == null)
			{
				string message = string.Format("Order with id {0} does not exists!", orderId);
				PluginContext.Log.Info(message);
				throw new InvalidOperationException(message);
			}
			return order;
		}

		private readonly IMessagesQueueManager messagesQueueManager;
	}
}
