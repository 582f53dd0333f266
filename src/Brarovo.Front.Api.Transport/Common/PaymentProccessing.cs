/*
 * Adds externally processed prepayments to an order inside an edit session, then runs prepay
 * processing on them once that session has been submitted. AddExternalPrepayments first checks
 * every incoming payment type. For each item it then skips, replaces or creates an external
 * payment item, and it returns only the stubs it created. ProcessPrepayments resolves those stubs
 * against the submitted entities, so the caller must submit the edit session between the two
 * calls. ConvertSearchScope maps one card search scope enum onto its counterpart value by value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Transport;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using iikoTransport.OrdersService.Contracts.Front.Common;
using iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder;

using CommonLocalResources = Brarovo.Front.Localization.Resources.TransportLocalResources;
using PluginContext = Brarovo.Front.Api.Transport.Infrastructure.PluginContextEx;

namespace Brarovo.Front.Api.Transport.Common
{
	public static class PaymentProccessing
	{
		public static List<INewPaymentItemStub> AddExternalPrepayments(this IEditSession editSession, IOrder order, List<OrderPaymentItem> paymentItems)
		{
			List<INewPaymentItemStub> externalPayments = new List<INewPaymentItemStub>();
			// A null list yields an empty result, so the caller has nothing to submit or process.
			if (paymentItems == null)
			{
				return externalPayments;
			}
			// All items are checked before any edit is made, so a single unsupported type aborts
			// the call with no payments added. A type whose Kind equals the enum's default value
			// counts as unsupported.
			OrderPaymentItem paymentItemWithUnsupportedType = paymentItems.FirstOrDefault(pi =>
				CashServerEntityHelper.GetPaymentType(pi.PaymentTypeId).Kind == default(Data.Payments.PaymentTypeKind));
			if (paymentItemWithUnsupportedType != null)
			{
				throw new InvalidOperationException($"Unsupported payment type id - {paymentItemWithUnsupportedType.PaymentTypeId}");
			}

			foreach (OrderPaymentItem deliveryPaymentItem in paymentItems)
			{
				var iikoPaymentType = CashServerEntityHelper.GetPaymentType(deliveryPaymentItem.PaymentTypeId);
				// A match needs the same type id, the same sum and both sides processed
				// externally. For example, an existing external 500 of type X matches an incoming
				// external 500 of type X, but not an incoming 400.
				IPaymentItem existingPaymentItem = order.Payments.FirstOrDefault(p =>
					p.Type.Id == deliveryPaymentItem.PaymentTypeId
					&& p.Sum == deliveryPaymentItem.Sum
					&& p.IsProcessedExternally
					&& deliveryPaymentItem.IsProcessedExternally);
				// A match still in the default status is deleted and then added again below. A
				// match in any other status is left alone and skipped, so it is not added twice.
				if (existingPaymentItem != null && existingPaymentItem.Status == default(PaymentStatus))
				{
					editSession.DeleteExternalPaymentItem(existingPaymentItem, order);
				}
				else if (existingPaymentItem != null)
				{
					continue;
				}

				PluginContext.Log.Info(string.Format("Adding external prepay {0} for order {1}.", 
					iikoPaymentType.Id, order.Id));
				// Only newly added stubs go into the result, so skipped items are never passed to
				// ProcessPrepayments.
				INewPaymentItemStub externalPaymentItemStub = editSession.AddExternalPaymentItem(deliveryPaymentItem.Sum, deliveryPaymentItem.IsProcessedExternally, null, null, iikoPaymentType, order, null, null);
				externalPayments.Add(externalPaymentItemStub);
			}
			return externalPayments;
		}

		public static void ProcessPrepayments(IOperationService operationService, ICredentials credentials, IList<INewPaymentItemStub> externalPayments, 
			IOrder order, ISubmittedEntities createdEntities)
		{
			foreach (INewPaymentItemStub paymentItemStub in externalPayments)
			{
				// Each stub must come from the edit session whose submission produced
				// createdEntities, or the lookup cannot map it to a real payment item.
				IPaymentItem paymentItem = createdEntities.Get(paymentItemStub);
				operationService.ProcessPrepay(order, paymentItem, credentials, null, null);
				PluginContext.Log.Info(string.Format("External prepay {0} for order {1} was proccessed.", paymentItem.Id, order.Id));
			}
		}

		public static IikoCard51SearchScope ConvertSearchScope(this IikoCardSearchScope searchScope)
		{
			switch (searchScope)
			{
				case IikoCardSearchScope.TerminalGroups:
					return IikoCard51SearchScope.TerminalGroups;
				case IikoCardSearchScope.Department:
					return IikoCard51SearchScope.Department;
				case IikoCardSearchScope.Organization:
					return IikoCard51SearchScope.Organization;
				case IikoCardSearchScope.AllOrganizations:
					return IikoCard51SearchScope.AllOrganizations;
				case IikoCardSearchScope.VenueGroup:
					return IikoCard51SearchScope.VenueGroup;
				case IikoCardSearchScope.AllVenueGroups:
					return IikoCard51SearchScope.AllVenueGroups;
				default:
					// Any scope value without a case here throws instead of being mapped.
					throw new NotSupportedException($"IikoCard51SearchScope \"{searchScope}\" is not supported.");
			}
		}
	}
}
