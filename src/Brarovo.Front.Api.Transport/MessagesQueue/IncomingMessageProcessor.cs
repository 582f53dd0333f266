/*
 * Routes each incoming queue message to one handler picked by its route string, after parsing the
 * JSON body into that route's request contract. The constructor builds every handler once. All of
 * them except the cloud handler wrap the same queue manager, and ProcessAsync reuses these
 * instances for every message. A message whose headers carry the cloud-call key skips the route
 * table and goes, as raw text, to the cloud handler. Any other message is matched by exact route
 * name, deserialized, and handed on with its route and correlation id, while an unknown route
 * raises NotSupportedException. Supporting a new route takes a field, a constructor assignment and
 * a switch case.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using iikoTransport.Utils;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder;
using Brarovo.Front.Api.Transport.Infrastructure.CloudConnector;
using Brarovo.Front.Api.Transport.Infrastructure.Notifications;
using Brarovo.Front.Api.Transport.Notifications;
using Brarovo.Front.Api.Transport.Rides;
using Brarovo.Front.Api.Transport.Reserves;
using Brarovo.Front.Api.Transport.StopList;
using Brarovo.Front.Api.Transport.TableOrders;
using Brarovo.Front.Api.Transport.TerminalGroupData;
using Brarovo.Front.Api.Transport.UpdateOrder;
using Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate;
using Brarovo.Front.Api.Transport.Users;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
	/// <summary>
	/// Holds one handler per supported route. The fields are readonly and set only in the
	/// constructor, so the route table is fixed for the object's lifetime and the same handler
	/// instances serve every message passed to ProcessAsync.
	/// </summary>
	public class IncomingMessageProcessor
	{
		/// <summary>
		/// Receives every message flagged by the TrnIsCloudCall header, whatever its route. It is
		/// the only handler built without the queue manager and the only one given the raw text,
		/// timeout and headers.
		/// </summary>
		private readonly CloudApiMessageProcessor cloudApiMessageProcessor;

		/// <summary>
		/// Fed by the "Orders/CreateOrder" route and keyed by the request's DeliveryId rather than
		/// an OrderId.
		/// </summary>
		private readonly CreateDeliveryOrderProcessor createDeliveryOrderProcessor;

		/// <summary>
		/// Fed by "Orders/CreateReserve" and keyed by the request's Id. Cancel and change-tables
		/// below are keyed by ReserveId instead, and the estimated-start-time handler gets no key.
		/// </summary>
		private readonly CreateReserveProcessor createReserveProcessor;

		private readonly CancelReserveProcessor cancelReserveProcessor;

		private readonly ChangeReserveTablesProcessor changeReserveTablesProcessor;

		/// <summary>
		/// Fed by "Orders/UpdateOrderProblem". Several field names say Delivery where their route
		/// says Order, so trace a message by its route string in the switch rather than by field
		/// name.
		/// </summary>
		private readonly UpdateDeliveryProblemProcessor updateDeliveryProblemProcessor;

		/// <summary>
		/// Fed by "Orders/UpdateOrderPayments" and called without an order key. It is separate from
		/// the ChangePayments and AddOrderPayments handlers, each tied to its own route.
		/// </summary>
		private readonly UpdatePaymentsProcessor updatePaymentsProcessor;

		private readonly UpdateDeliveryStatusProcessor updateDeliveryStatusProcessor;

		private readonly UpdateDeliveryCourierProcessor updateDeliveryCourierProcessor;

		private readonly UpdateDeliveryEcsProcessor updateDeliveryEcsProcessor;

		/// <summary>
		/// Fed by "Orders/CreateTableOrder" and keyed by the request's ExternalId, the only case
		/// that passes that field.
		/// </summary>
		private readonly CreateTableOrderProcessor createTableOrderProcessor;

		private readonly AddOrderItemsProcessor addOrderItemsProcessor;

		private readonly CloseOrderProcessor closeOrderProcessor;

		/// <summary>
		/// Fed by "Orders/CancelOrder". Table orders have their own cancel route and handler in the
		/// next field.
		/// </summary>
		private readonly CancelDeliveryOrderProcessor cancelDeliveryOrderProcessor;

		private readonly CancelTableOrderProcessor cancelTableOrderProcessor;

		/// <summary>
		/// Fed by "Orders/ChangeCompleteBefore", so senders use that route name, not one matching
		/// this field.
		/// </summary>
		private readonly ChangeOrderDeliveryTimeProcessor changeOrderDeliveryTimeProcessor;

		private readonly ChangeDeliveryPointProcessor changeDeliveryPointProcessor;

		private readonly ChangeServiceTypeProcessor changeServiceTypeProcessor;

		/// <summary>
		/// Fed by "Dictionaries/SendEntityUpdates", whose contract comes from the sync service
		/// namespace rather than the orders one.
		/// </summary>
		private readonly SendEntityUpdatesProcessor sendEntityUpdatesProcessor;

		private readonly ChangePaymentsProcessor changePaymentsProcessor;

		private readonly ChangeDeliveryCommentProcessor changeDeliveryCommentProcessor;

		private readonly PrintDeliveryBillProcessor printDeliveryBillProcessor;

		private readonly TextNotificationProcessor textNotificationProcessor;

		private readonly ChangeDeliveryConfirmTimeProcessor changeDeliveryConfirmTimeProcessor;

		private readonly ChangeDeliveryOperatorProcessor changeDeliveryOperatorProcessor;

		private readonly InitTableOrderProcessor initTableOrderProcessor;

		private readonly InitTableOrderByPosOrderProcessor initTableOrderByPosOrderProcessor;

		private readonly AddCustomerToTableOrderProcessor addCustomerToTableOrderProcessor;

		/// <summary>
		/// Fed by "Commands/CollectTerminalGroupFullLogs". Of the switch-path handlers, it is the
		/// only one whose call ProcessAsync awaits and the only one called without the route.
		/// </summary>
		private readonly CollectTerminalGroupFullLogsProcessor collectTerminalGroupFullLogsProcessor;

		/// <summary>
		/// Fed by "Orders/FullOrderUpdate" and invoked through Process instead of ProcessCommand,
		/// with no order key.
		/// </summary>
		private readonly FullOrderUpdateProcessor fullOrderUpdateProcessor;

		private readonly UpdateRidesProcessor updateRidesProcessor;

		private readonly OpenPersonalSessionProcessor openPersonalSessionProcessor;

		private readonly ClosePersonalSessionProcessor closePersonalSessionProcessor;

		private readonly AddOrderPaymentsProcessor addOrderPaymentsProcessor;

		private readonly AddProductsToStopListProcessor addProductsToStopListProcessor;

		private readonly RemoveProductsFromStopListProcessor removeProductsFromStopListProcessor;

		private readonly ClearStopListProcessor clearStopListProcessor;

		/// <summary>
		/// This field and the next take the same ChangeExternalDataRequest contract, so only the
		/// route decides whether the delivery handler or the table-order handler receives a given
		/// message.
		/// </summary>
		private readonly ChangeDeliveryExternalDataProcessor changeDeliveryExternalDataProcessor;

		private readonly ChangeTableOrderExternalDataProcessor changeTableOrderExternalDataProcessor;

		private readonly ChangeDriverInfoProcessor changeDriverInfoProcessor;

		private readonly ChangeBanquetOrderItemsProcessor changeBanquetOrderItemsProcessor;

		private readonly ChangeReserveEstimatedStartTimeProcessor changeReserveEstimatedStartTimeProcessor;

		/// <summary>
		/// Checks for a null queue manager before creating any handler, so a constructed object
		/// always has every handler field set. Each handler receives the same manager instance.
		/// </summary>
		public IncomingMessageProcessor(IMessagesQueueManager messagesQueueManager)
		{
			if (messagesQueueManager == null)
			{
				throw new ArgumentNullException("messagesQueueManager");
			}
			// Built with no arguments, unlike every other handler here.
			cloudApiMessageProcessor = new CloudApiMessageProcessor();
			createDeliveryOrderProcessor = new CreateDeliveryOrderProcessor(messagesQueueManager);
			createReserveProcessor = new CreateReserveProcessor(messagesQueueManager);
			cancelReserveProcessor = new CancelReserveProcessor(messagesQueueManager);
			changeReserveTablesProcessor = new ChangeReserveTablesProcessor(messagesQueueManager);
			updateDeliveryProblemProcessor = new UpdateDeliveryProblemProcessor(messagesQueueManager);
			updatePaymentsProcessor = new UpdatePaymentsProcessor(messagesQueueManager);
			updateDeliveryStatusProcessor = new UpdateDeliveryStatusProcessor(messagesQueueManager);
			updateDeliveryCourierProcessor = new UpdateDeliveryCourierProcessor(messagesQueueManager);
			updateDeliveryEcsProcessor = new UpdateDeliveryEcsProcessor(messagesQueueManager);
			createTableOrderProcessor = new CreateTableOrderProcessor(messagesQueueManager);
			addOrderItemsProcessor = new AddOrderItemsProcessor(messagesQueueManager);
			closeOrderProcessor = new CloseOrderProcessor(messagesQueueManager);
			cancelDeliveryOrderProcessor = new CancelDeliveryOrderProcessor(messagesQueueManager);
			cancelTableOrderProcessor = new CancelTableOrderProcessor(messagesQueueManager);
			changeOrderDeliveryTimeProcessor = new ChangeOrderDeliveryTimeProcessor(messagesQueueManager);
			changeDeliveryPointProcessor = new ChangeDeliveryPointProcessor(messagesQueueManager);
			changeServiceTypeProcessor = new ChangeServiceTypeProcessor(messagesQueueManager);
			sendEntityUpdatesProcessor = new SendEntityUpdatesProcessor(messagesQueueManager);
			changePaymentsProcessor = new ChangePaymentsProcessor(messagesQueueManager);
			changeDeliveryCommentProcessor = new ChangeDeliveryCommentProcessor(messagesQueueManager);
			printDeliveryBillProcessor = new PrintDeliveryBillProcessor(messagesQueueManager);
			textNotificationProcessor = new TextNotificationProcessor(messagesQueueManager);
			changeDeliveryConfirmTimeProcessor = new ChangeDeliveryConfirmTimeProcessor(messagesQueueManager);
			changeDeliveryOperatorProcessor = new ChangeDeliveryOperatorProcessor(messagesQueueManager);
			initTableOrderProcessor = new InitTableOrderProcessor(messagesQueueManager);
			initTableOrderByPosOrderProcessor = new InitTableOrderByPosOrderProcessor(messagesQueueManager);
			addCustomerToTableOrderProcessor = new AddCustomerToTableOrderProcessor(messagesQueueManager);
			collectTerminalGroupFullLogsProcessor = new CollectTerminalGroupFullLogsProcessor(messagesQueueManager);
			updateRidesProcessor = new UpdateRidesProcessor(messagesQueueManager);
			openPersonalSessionProcessor = new OpenPersonalSessionProcessor(messagesQueueManager);
			closePersonalSessionProcessor = new ClosePersonalSessionProcessor(messagesQueueManager);
			addOrderPaymentsProcessor = new AddOrderPaymentsProcessor(messagesQueueManager);
			addProductsToStopListProcessor = new AddProductsToStopListProcessor(messagesQueueManager);
			removeProductsFromStopListProcessor = new RemoveProductsFromStopListProcessor(messagesQueueManager);
			clearStopListProcessor = new ClearStopListProcessor(messagesQueueManager);
			// Assigned out of declaration order. Each handler is given only the manager, so none
			// depends on another handler having been built first.
			fullOrderUpdateProcessor = new FullOrderUpdateProcessor(messagesQueueManager);
			changeDeliveryExternalDataProcessor = new ChangeDeliveryExternalDataProcessor(messagesQueueManager);
			changeTableOrderExternalDataProcessor = new ChangeTableOrderExternalDataProcessor(messagesQueueManager);
			changeDriverInfoProcessor = new ChangeDriverInfoProcessor(messagesQueueManager);
			changeBanquetOrderItemsProcessor = new ChangeBanquetOrderItemsProcessor(messagesQueueManager);
			changeReserveEstimatedStartTimeProcessor = new ChangeReserveEstimatedStartTimeProcessor(messagesQueueManager);
		}

		/// <summary>
		/// Because the method is async, both argument checks and any exception from parsing or a
		/// handler are stored in the returned task rather than thrown at the call, so a caller sees
		/// them only on awaiting.
		/// </summary>
		public async Task ProcessAsync(string message, string route, int? timeout, Guid correlationId, IDictionary<string, string> headers)
		{
			// Whitespace-only text counts as missing and still raises ArgumentNullException. For
			// example, a message of "  " fails here before any parsing.
			if (string.IsNullOrWhiteSpace(message))
			{
				throw new ArgumentNullException("message");
			}
			// The same rule applies to route. It runs before the cloud-header test, so even cloud
			// calls need a non-blank route.
			if (string.IsNullOrWhiteSpace(route))
			{
				throw new ArgumentNullException("route");
			}
			// Only the key's presence counts and its value is never read, so a header set to
			// "false" still takes this path. A null dictionary skips the test and falls through to
			// the route switch.
			if (headers != null && headers.ContainsKey("TrnIsCloudCall"))
			{
				// Awaited and followed by return, so a cloud call never reaches the switch even
				// when its route also appears there.
				await cloudApiMessageProcessor.ProcessAsync(message, route, timeout, correlationId, headers);
				return;
			}
			// String switches compare exactly and case-sensitively, so "orders/createorder" falls
			// to default. Each case parses the body with FromJson into its route's contract. It
			// then passes the request, route and correlation id, plus an entity key for most order
			// and reserve routes.
			switch (route)
			{
			case "Commands/CollectTerminalGroupFullLogs":
			{
				global::iikoTransport.CommandsService.Contracts.Front.CollectTerminalGroupFullLogsRequest collectTerminalGroupFullLogsRequest = message.FromJson<global::iikoTransport.CommandsService.Contracts.Front.CollectTerminalGroupFullLogsRequest>();
				// Awaited and returned from directly. The cases below call their handler without
				// awaiting and break to the end of the method.
				await collectTerminalGroupFullLogsProcessor.Process(collectTerminalGroupFullLogsRequest, correlationId);
				return;
			}
			case "Orders/CreateOrder":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrderRequest createOrderRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrderRequest>();
				// The fourth argument is the request's own key: here DeliveryId, elsewhere
				// OrderId, ReserveId, Id or ExternalId, depending on the contract.
				createDeliveryOrderProcessor.ProcessCommand(createOrderRequest, route, correlationId, createOrderRequest.DeliveryId);
				break;
			}
			case "Orders/UpdateOrderProblem":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrderProblemRequest updateOrderProblemRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrderProblemRequest>();
				updateDeliveryProblemProcessor.ProcessCommand(updateOrderProblemRequest, route, correlationId, updateOrderProblemRequest.OrderId);
				break;
			}
			case "Orders/UpdateOrderPayments":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrderPaymentsRequest updateOrderPaymentsRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrderPaymentsRequest>();
				// No key is passed for this route, so the handler gets only the request, route and
				// correlation id.
				updatePaymentsProcessor.ProcessCommand(updateOrderPaymentsRequest, route, correlationId);
				break;
			}
			case "Orders/UpdateDeliveryStatus":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateDeliveryStatusRequest updateDeliveryStatusRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateDeliveryStatusRequest>();
				updateDeliveryStatusProcessor.ProcessCommand(updateDeliveryStatusRequest, route, correlationId, updateDeliveryStatusRequest.OrderId);
				break;
			}
			case "Orders/ChangeDeliveryExternalData":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeExternalDataRequest changeExternalDataRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeExternalDataRequest>();
				// Same contract as the "Orders/ChangeTableOrderExternalData" case below; the two
				// routes differ only in which handler receives the parsed request.
				changeDeliveryExternalDataProcessor.ProcessCommand(changeExternalDataRequest, route, correlationId, changeExternalDataRequest.OrderId);
				break;
			}
			case "Orders/ChangeTableOrderExternalData":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeExternalDataRequest changeTableOrderExternalDataRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeExternalDataRequest>();
				// Parsed into the same type as the delivery external-data case above, and keyed by
				// the same OrderId field.
				changeTableOrderExternalDataProcessor.ProcessCommand(changeTableOrderExternalDataRequest, route, correlationId, changeTableOrderExternalDataRequest.OrderId);
				break;
			}
			case "Orders/UpdateOrderCourier":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrderCourierRequest updateOrderCourierRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrderCourierRequest>();
				updateDeliveryCourierProcessor.ProcessCommand(updateOrderCourierRequest, route, correlationId, updateOrderCourierRequest.OrderId);
				break;
			}
			case "Orders/CreateReserve":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateReserveRequest createReserveRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateReserveRequest>();
				// Reserve creation is keyed by Id, while the cancel and change-tables cases key by
				// ReserveId.
				createReserveProcessor.ProcessCommand(createReserveRequest, route, correlationId, createReserveRequest.Id);
				break;
			}
			case "Orders/CancelReserve":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.CancelReserveRequest cancelReserveRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CancelReserveRequest>();
				cancelReserveProcessor.ProcessCommand(cancelReserveRequest, route, correlationId, cancelReserveRequest.ReserveId);
				break;
			}
			case "Orders/ChangeReserveTables":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.ChangeReserveTablesRequest changeReserveTablesRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.ChangeReserveTablesRequest>();
				changeReserveTablesProcessor.ProcessCommand(changeReserveTablesRequest, route, correlationId, changeReserveTablesRequest.ReserveId);
				break;
			}
			case "Orders/UpdateOrderEcs":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrderEcsRequest updateOrderEcsRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrderEcsRequest>();
				updateDeliveryEcsProcessor.ProcessCommand(updateOrderEcsRequest, route, correlationId, updateOrderEcsRequest.OrderId);
				break;
			}
			case "Orders/CreateTableOrder":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateTableOrderRequest createTableOrderRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateTableOrderRequest>();
				// Keyed by ExternalId rather than OrderId, unlike the other table-order cases.
				createTableOrderProcessor.ProcessCommand(createTableOrderRequest, route, correlationId, createTableOrderRequest.ExternalId);
				break;
			}
			case "Orders/AddOrderItems":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.AddOrderItemsRequest addOrderItemsRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.AddOrderItemsRequest>();
				addOrderItemsProcessor.ProcessCommand(addOrderItemsRequest, route, correlationId, addOrderItemsRequest.OrderId);
				break;
			}
			case "Orders/CloseOrder":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.CloseOrderRequest closeOrderRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CloseOrderRequest>();
				closeOrderProcessor.ProcessCommand(closeOrderRequest, route, correlationId, closeOrderRequest.OrderId);
				break;
			}
			case "Orders/CancelOrder":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.CancelOrderRequest cancelOrderRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CancelOrderRequest>();
				// Cancelling a delivery order and cancelling a table order use separate routes and
				// contracts, though both are keyed by OrderId.
				cancelDeliveryOrderProcessor.ProcessCommand(cancelOrderRequest, route, correlationId, cancelOrderRequest.OrderId);
				break;
			}
			case "Orders/CancelTableOrder":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.CancelTableOrderRequest cancelTableOrderRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.CancelTableOrderRequest>();
				cancelTableOrderProcessor.ProcessCommand(cancelTableOrderRequest, route, correlationId, cancelTableOrderRequest.OrderId);
				break;
			}
			case "Orders/ChangeCompleteBefore":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeCompleteBeforeRequest changeCompleteBeforeRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeCompleteBeforeRequest>();
				changeOrderDeliveryTimeProcessor.ProcessCommand(changeCompleteBeforeRequest, route, correlationId, changeCompleteBeforeRequest.OrderId);
				break;
			}
			case "Orders/ChangeDeliveryComment":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeDeliveryCommentRequest changeDeliveryCommentRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeDeliveryCommentRequest>();
				changeDeliveryCommentProcessor.ProcessCommand(changeDeliveryCommentRequest, route, correlationId, changeDeliveryCommentRequest.OrderId);
				break;
			}
			case "Orders/ChangeDeliveryPoint":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeDeliveryPointRequest changeDeliveryPointRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeDeliveryPointRequest>();
				changeDeliveryPointProcessor.ProcessCommand(changeDeliveryPointRequest, route, correlationId, changeDeliveryPointRequest.OrderId);
				break;
			}
			case "Orders/ChangeServiceType":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeServiceTypeRequest changeServiceTypeRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeServiceTypeRequest>();
				changeServiceTypeProcessor.ProcessCommand(changeServiceTypeRequest, route, correlationId, changeServiceTypeRequest.OrderId);
				break;
			}
			case "Orders/ChangePayments":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangePaymentsRequest changePaymentsRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangePaymentsRequest>();
				changePaymentsProcessor.ProcessCommand(changePaymentsRequest, route, correlationId, changePaymentsRequest.OrderId);
				break;
			}
			case "Dictionaries/SendEntityUpdates":
			{
				global::iikoTransport.SyncService.Contracts.Front.Incoming.SendEntityUpdatesRequest sendEntityUpdatesRequest = message.FromJson<global::iikoTransport.SyncService.Contracts.Front.Incoming.SendEntityUpdatesRequest>();
				// The contract comes from the sync service namespace, and no entity key is passed.
				sendEntityUpdatesProcessor.ProcessCommand(sendEntityUpdatesRequest, route, correlationId);
				break;
			}
			case "Orders/PrintDeliveryBill":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.PrintDeliveryBillRequest printDeliveryBillRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.PrintDeliveryBillRequest>();
				printDeliveryBillProcessor.ProcessCommand(printDeliveryBillRequest, route, correlationId, printDeliveryBillRequest.OrderId);
				break;
			}
			case "Notifications/Text":
			{
				global::iikoTransport.NotificationsService.Contracts.Front.TextNotificationRequest textNotificationRequest = message.FromJson<global::iikoTransport.NotificationsService.Contracts.Front.TextNotificationRequest>();
				// Notification contract from its own service namespace, passed without a key.
				textNotificationProcessor.ProcessCommand(textNotificationRequest, route, correlationId);
				break;
			}
			case "Orders/ChangeDeliveryConfirmTime":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeDeliveryConfirmTimeRequest changeDeliveryConfirmTimeRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeDeliveryConfirmTimeRequest>();
				changeDeliveryConfirmTimeProcessor.ProcessCommand(changeDeliveryConfirmTimeRequest, route, correlationId, changeDeliveryConfirmTimeRequest.OrderId);
				break;
			}
			case "Orders/ChangeDeliveryOperator":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeDeliveryOperatorRequest changeDeliveryOperatorRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.ChangeDeliveryOperatorRequest>();
				changeDeliveryOperatorProcessor.ProcessCommand(changeDeliveryOperatorRequest, route, correlationId, changeDeliveryOperatorRequest.OrderId);
				break;
			}
			case "Orders/InitTableOrder":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.InitTableOrderRequest initTableOrderRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.InitTableOrderRequest>();
				// Initialising a table order passes no key, and neither does the POS-order variant
				// below.
				initTableOrderProcessor.ProcessCommand(initTableOrderRequest, route, correlationId);
				break;
			}
			case "Orders/InitTableOrderByPosOrder":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.InitTableOrderByPosOrderRequest initTableOrderByPosOrderRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.InitTableOrderByPosOrderRequest>();
				initTableOrderByPosOrderProcessor.ProcessCommand(initTableOrderByPosOrderRequest, route, correlationId);
				break;
			}
			case "Orders/AddCustomerToTableOrder":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.AddCustomerToTableOrderRequest addCustomerToTableOrderRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.AddCustomerToTableOrderRequest>();
				addCustomerToTableOrderProcessor.ProcessCommand(addCustomerToTableOrderRequest, route, correlationId, addCustomerToTableOrderRequest.OrderId);
				break;
			}
			case "Rides/UpdateRides":
			{
				global::iikoTransport.EmployeesService.Contracts.Front.ToFront.UpdateRidesRequest updateRidesRequest = message.FromJson<global::iikoTransport.EmployeesService.Contracts.Front.ToFront.UpdateRidesRequest>();
				// Rides and personal-session requests come from the employees contract namespace
				// and are passed without a key.
				updateRidesProcessor.ProcessCommand(updateRidesRequest, route, correlationId);
				break;
			}
			case "Employees/OpenPersonalSession":
			{
				global::iikoTransport.EmployeesService.Contracts.Front.ToFront.OpenPersonalSessionRequest openPersonalSessionRequest = message.FromJson<global::iikoTransport.EmployeesService.Contracts.Front.ToFront.OpenPersonalSessionRequest>();
				openPersonalSessionProcessor.ProcessCommand(openPersonalSessionRequest, route, correlationId);
				break;
			}
			case "Employees/ClosePersonalSession":
			{
				global::iikoTransport.EmployeesService.Contracts.Front.ToFront.ClosePersonalSessionRequest closePersonalSessionRequest = message.FromJson<global::iikoTransport.EmployeesService.Contracts.Front.ToFront.ClosePersonalSessionRequest>();
				closePersonalSessionProcessor.ProcessCommand(closePersonalSessionRequest, route, correlationId);
				break;
			}
			case "Orders/AddOrderPayments":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.AddOrderPaymentsRequest addOrderPaymentsRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.AddOrderPaymentsRequest>();
				// Fed by "Orders/AddOrderPayments", keyed by OrderId, unlike the
				// "Orders/UpdateOrderPayments" case, which passes no key.
				addOrderPaymentsProcessor.ProcessCommand(addOrderPaymentsRequest, route, correlationId, addOrderPaymentsRequest.OrderId);
				break;
			}
			case "Products/AddProductsToStopList":
			{
				global::iikoTransport.ProductsService.Contracts.Front.AddProductsToStopListRequest addProductsToStopListRequest = message.FromJson<global::iikoTransport.ProductsService.Contracts.Front.AddProductsToStopListRequest>();
				// The three stop-list routes (add, remove, clear) each parse their own products
				// contract and pass no key.
				addProductsToStopListProcessor.ProcessCommand(addProductsToStopListRequest, route, correlationId);
				break;
			}
			case "Products/RemoveProductsFromStopList":
			{
				global::iikoTransport.ProductsService.Contracts.Front.RemoveProductsFromStopListRequest removeProductsFromStopListRequest = message.FromJson<global::iikoTransport.ProductsService.Contracts.Front.RemoveProductsFromStopListRequest>();
				removeProductsFromStopListProcessor.ProcessCommand(removeProductsFromStopListRequest, route, correlationId);
				break;
			}
			case "Products/ClearStopList":
			{
				global::iikoTransport.ProductsService.Contracts.Front.ClearStopListRequest clearStopListRequest = message.FromJson<global::iikoTransport.ProductsService.Contracts.Front.ClearStopListRequest>();
				clearStopListProcessor.ProcessCommand(clearStopListRequest, route, correlationId);
				break;
			}
			case "Orders/FullOrderUpdate":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.FullOrderUpdateRequest fullOrderUpdateRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.UpdateOrder.FullOrderUpdateRequest>();
				// Called through Process rather than ProcessCommand, with the route and
				// correlation id but no key.
				fullOrderUpdateProcessor.Process(fullOrderUpdateRequest, route, correlationId);
				break;
			}
			case "Orders/ChangeDriverInfo":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.ChangeDriverInfoRequest changeDriverInfoRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.ChangeDriverInfoRequest>();
				changeDriverInfoProcessor.ProcessCommand(changeDriverInfoRequest, route, correlationId, changeDriverInfoRequest.OrderId);
				break;
			}
			case "Orders/ChangeBanquetOrderItems":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.ChangeBanquetOrderItemsRequest changeBanquetOrderItemsRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.ChangeBanquetOrderItemsRequest>();
				changeBanquetOrderItemsProcessor.ProcessCommand(changeBanquetOrderItemsRequest, route, correlationId, changeBanquetOrderItemsRequest.OrderId);
				break;
			}
			case "Orders/ChangeReserveEstimatedStartTime":
			{
				global::iikoTransport.OrdersService.Contracts.Front.Incoming.ChangeReserveEstimatedStartTimeRequest changeReserveEstimatedStartTimeRequest = message.FromJson<global::iikoTransport.OrdersService.Contracts.Front.Incoming.ChangeReserveEstimatedStartTimeRequest>();
				// Passed without ReserveId, unlike the cancel and change-tables reserve cases.
				changeReserveEstimatedStartTimeProcessor.ProcessCommand(changeReserveEstimatedStartTimeRequest, route, correlationId);
				break;
			}
			// Any route not listed above ends here, including a listed route written in another
			// letter case.
			default:
				// Quotes the route in the text. For example, "Orders/Foo" yields: Route
				// "Orders/Foo" is not supported.
				throw new NotSupportedException("Route \"" + route + "\" is not supported.");
			}
			// Reached after every break. Awaiting an already-finished task completes at once, so
			// the returned task ends as soon as the handler call above has returned.
			await Task.CompletedTask;
		}
	}
}
