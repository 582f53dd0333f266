/*
 * Builds a new table order in the context's edit session from an incoming table order request.
 * Returns the order together with the customer's id, which is null when no customer data was found
 * or created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Editors.Stubs;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
	public sealed partial class OrderConverter
	{
		private (INewOrderStub, Guid?) Convert(ConvertContext context, global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateTableOrderRequest request, IList<INewPaymentItemStub> paymentsToProcessPrepay)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			ITable[] tables = request.TableIds.Select(x => PluginContext.Operations.GetTableById(x)).ToArray();
			CustomerData customerData = FindOrCreateCustomer(context, request.Customer, request.Phone);
			IOrderType orderType = (request.OrderTypeId != null) ? CashServerEntityHelper.GetOrderType(request.OrderTypeId.Value) : null;

			INewOrderStub createdOrderStub = context.EditSession.CreateOrder(tables, null, false, null);
			// Guests default to 1 when the request gives none; with no order type id or no
			// customer, the order type or the name is passed on as null.
			AddChangesInEditSession(context, request, createdOrderStub, null, paymentsToProcessPrepay, customerData?.CustomerName, request.GuestsCount ?? 1, orderType, request.TabName, request.ExternalNumber);

			return (createdOrderStub, customerData?.CustomerId);
		}
	}
}
