/*
 * Applies a batch of mobile delivery-order updates to front orders and replies with the results
 * through the messages queue. Process converts each changed delivery separately and collects
 * converted orders and per-order errors, so one failing order does not stop the others. It then
 * uploads both lists with the correlation id and reply address. Convert does its work under one
 * lock. It loads the order, skips the order if the stored revision is already at or past the
 * request's, and adds external prepayments. It applies the allowed status transition and any
 * problem change, and submits only when something changed. After submitting it processes
 * prepayments and records the request's revision on the order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.TranportConverters;
using iikoTransport.Utils;
using iikoTransport.OrdersService.Contracts.Front.Incoming;
using iikoTransport.OrdersService.Contracts.Front.Incoming.MobileOrdersSync;
using iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder;
using iikoTransport.OrdersService.Contracts.Front.Outcoming;

using CommonLocalResources = Brarovo.Front.Localization.Resources.TransportLocalResources;

namespace Brarovo.Front.Api.Transport.MobileDeliveryOrder
{
	public sealed class MobileDeliveryOrderProcessor
	{
		private readonly IMessagesQueueManager messagesQueueManager;
		/// <summary>
		/// Serialises Convert on this instance, so the revision check, the edits and the revision
		/// write for one update cannot interleave with another update.
		/// </summary>
		private readonly object lockObject = new object();
		public MobileDeliveryOrderProcessor(IMessagesQueueManager messagesQueueManager)
		{
			this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
		}

		public void Process(MobileOrdersSyncRequest request, Guid correlationId, string replyTo)
		{
			if (replyTo == null)
				throw new ArgumentNullException(nameof(replyTo));
			PluginContextEx.Log.Info($"Start processing mobile delivery orders update {correlationId}.");
			// One stopwatch is restarted for each order, so each logged time covers only that
			// order.
			var sw = new Stopwatch();

			var changedOrders = new List<UpdateOrderRequest>(request.ChangedDeliveries.Length);
			var errors = new List<CreateOrderErrorRequest>(request.ChangedDeliveries.Length);
			foreach (var updatedDeliveryOrderDto in request.ChangedDeliveries)
			{
				PluginContextEx.Log.Info($"Start processing update for delivery order {updatedDeliveryOrderDto.Id}.");
				sw.Restart();
				try
				{
					var order = Convert(updatedDeliveryOrderDto, request.SyncRevision, correlationId);

					PluginContextEx.Log.Info($"Delivery order {updatedDeliveryOrderDto.Id} processed in {sw.ElapsedMilliseconds} ms.");
					var changed = TransportOrdersConverter.FrontOut.Convert(order, null);
					changedOrders.Add(changed);
					PluginContextEx.OrderOperationsNotifier.PostChangeDeliveryOrderNotificationToFront(changed.Number, changed.CompleteBefore);
				}
				catch (OrderValidationException e)
				{
					PluginContextEx.Log.Info($"Delivery order {updatedDeliveryOrderDto.Id} processed in {sw.ElapsedMilliseconds} ms with error: {e.Message}.");
					var error = OrderErrorInfoFactory.Create(e);
					errors.Add(TransportOrdersConverter.FrontOut.Convert(error));
				}
				catch (Brarovo.Front.Api.Exceptions.EntityAlreadyInUseException e)
				{
					PluginContextEx.Log.Info($"Delivery order {updatedDeliveryOrderDto.Id} processed in {sw.ElapsedMilliseconds} ms with error: {e.Message}.");
					var error = OrderErrorInfoFactory.Create(e, updatedDeliveryOrderDto.Id);
					errors.Add(TransportOrdersConverter.FrontOut.Convert(error));
				}
				catch (Exception e)
				{
					PluginContextEx.Log.Info($"Delivery order {updatedDeliveryOrderDto.Id} processed in {sw.ElapsedMilliseconds} ms with error: {e.Message}.");
					var error = OrderErrorInfoFactory.CreateInternalServerError(e, updatedDeliveryOrderDto.Id);
					errors.Add(TransportOrdersConverter.FrontOut.Convert(error));
				}
			}

			// Upload happens even when both lists are empty, for example when ChangedDeliveries
			// has no items.
			messagesQueueManager.UploadOrdersSyncUpdate(changedOrders, errors, correlationId, replyTo);
			PluginContextEx.Log.Info($"Finish processing mobile delivery orders update {correlationId}.");
		}

		private IDeliveryOrder Convert(UpdatedDeliveryOrder updatedOrderDto, long revision, Guid correlationId)
		{
			if (updatedOrderDto == null)
				throw new ArgumentNullException(nameof(updatedOrderDto));

			Guid deliveryOrderId = updatedOrderDto.Id;

			IDeliveryOrder deliveryOrder;
			IEditSession editSession;
			List<Editors.Stubs.INewPaymentItemStub> externalPayments;

			lock (lockObject)
			{
				deliveryOrder = PluginContext.Operations.TryGetDeliveryOrderById(deliveryOrderId);
				if (deliveryOrder == null)
				{
					throw new OrderValidationException(deliveryOrderId, ErrorCode.OrderNotFound,
						$"Order was not found: {deliveryOrderId}.", CommonLocalResources.OrderNotFound);
				}

				editSession = PluginContext.Operations.CreateEditSession();
				var credentials = PluginContext.Operations.GetCredentials();
				// The last applied sync revision is stored as a string in the order's external
				// data under this key.
				var frontRevisionStr = PluginContext.Operations.TryGetOrderExternalDataByKey(deliveryOrder, "revisionKey");
				// With a stored value of 12, a request revision of 10 or 12 is skipped, while 13
				// is applied. A missing or unparsable value always lets the update proceed.
				if (frontRevisionStr != null && Int64.TryParse(frontRevisionStr, out long frontRevision) && frontRevision >= revision)
				{
					PluginContextEx.Log.Info($"Changes've already been done for order {deliveryOrderId}, with {correlationId}.");
					// The early return happens before any edit is added, so the unused edit
					// session carries no changes.
					return PluginContext.Operations.GetDeliveryOrderById(deliveryOrderId);
				}

				// Payments are added before the status check and count as changes on their own. If
				// a later check throws, the session is never submitted and these payments are not
				// applied.
				externalPayments = updatedOrderDto.PaymentItems != null ? Transport.Common.PaymentProccessing.AddExternalPrepayments(editSession, deliveryOrder,
					updatedOrderDto.PaymentItems.Select(p => new OrderPaymentItem(p.Sum, p.PaymentTypeId, p.IsProcessedExternally)).ToList()) : new List<Editors.Stubs.INewPaymentItemStub>();
				bool hasChanges = externalPayments.Any();
				// OnWay to Delivered marks the order delivered and requires the actual delivery
				// time. Delivered to Confirmed reverts the order to undelivered and clears that
				// time. OnWay with Confirmed, Delivered with Delivered, and a front-new status
				// with Closed change nothing. Every other pairing throws a status-conflict error.
				if (deliveryOrder.DeliveryStatus == DeliveryStatus.OnWay && updatedOrderDto.DeliveryStatus == MobileDeliveryStatus.Delivered)
				{
					if (updatedOrderDto.DeliveryDate == null)
					{
						throw new OrderValidationException(deliveryOrderId, ErrorCode.DeliveryDateNotSpecified,
							$"Delivery date was not specified while order was marked as delivered: {deliveryOrderId}.", CommonLocalResources.DeliveryDateNotSpecified);
					}
					editSession.SetDeliveryDelivered(deliveryOrder);
					editSession.ChangeDeliveryActualDeliverTime(updatedOrderDto.DeliveryDate, deliveryOrder);
					hasChanges = true;
				}
				else if (deliveryOrder.DeliveryStatus == DeliveryStatus.Delivered && updatedOrderDto.DeliveryStatus == MobileDeliveryStatus.Confirmed)
				{
					editSession.SetDeliveryUndelivered(deliveryOrder);
					editSession.ChangeDeliveryActualDeliverTime(null, deliveryOrder);
					hasChanges = true;
				}
				else if (deliveryOrder.DeliveryStatus == DeliveryStatus.OnWay && updatedOrderDto.DeliveryStatus == MobileDeliveryStatus.Confirmed
					|| deliveryOrder.DeliveryStatus == DeliveryStatus.Delivered && updatedOrderDto.DeliveryStatus == MobileDeliveryStatus.Delivered)
				{
				}
				else if (deliveryOrder.DeliveryStatus.IsFrontNewStatus() && updatedOrderDto.DeliveryStatus == MobileDeliveryStatus.Closed)
				{
				}
				else
				{
					throw new OrderValidationException(deliveryOrderId, ErrorCode.OrderStatusChangedInIikoFront,
						$"Can not update order, order status was changed at the restaurant checkout: {deliveryOrderId}.", CommonLocalResources.OrderStatusChangedInFront);
				}

				// A null Problem leaves problem data untouched. Otherwise both the flag and the
				// comment are written whenever either one differs.
				if (updatedOrderDto.Problem != null)
				{
					if (deliveryOrder.HasProblem != updatedOrderDto.Problem.HasProblem
						|| deliveryOrder.ProblemComment != updatedOrderDto.Problem.Problem)
					{
						editSession.ChangeDeliveryProblemStatus(updatedOrderDto.Problem.HasProblem, deliveryOrder);
						editSession.ChangeDeliveryProblemComment(updatedOrderDto.Problem.Problem, deliveryOrder);
						hasChanges = true;
					}
				}

				if (hasChanges)
				{
					// Submission must come first, because ProcessPrepayments needs the created
					// entities to resolve the payment stubs.
					ISubmittedEntities createdEntities = PluginContext.Operations.SubmitChanges(editSession, credentials);
					PluginContextEx.Log.Info($"Changes were submited for order {deliveryOrderId}, with {correlationId}.");
					Transport.Common.PaymentProccessing.ProcessPrepayments(PluginContext.Operations, credentials, externalPayments, deliveryOrder, createdEntities);
					// The order is reloaded after submission and prepay processing, so the
					// external data is attached to its current state.
					deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(deliveryOrderId);
					// The revision is written only when changes were submitted. A pure no-op
					// transition leaves the stored revision as it was, so the same revision is
					// evaluated again if it is resent.
					ExternalDataItem revisionData = new ExternalDataItem(revision.ToString(), isUserData: false);
					PluginContext.Operations.AddOrderExternalData("revisionKey", revisionData, deliveryOrder, credentials);
				}
			}
			// Returns a fresh copy of the order, reflecting any submitted changes.
			return PluginContext.Operations.GetDeliveryOrderById(deliveryOrderId);
		}
	}
}
