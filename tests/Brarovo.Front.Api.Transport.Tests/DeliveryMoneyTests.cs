/*
 * Exercises the money-related cloud commands on Front deliveries: payments, tips, items, cancel,
 * close and bill printing. Each test makes its own 630 delivery through CreateDelivery and sends a
 * command through Succeeds or path.Command. It then reads the Front's order through Delivery and
 * the matching Orders/SaveOrder through SaveOrder, which are linked by the command's correlation
 * id. Payments flattens an order's payments into short strings such as "Cash 100 Processed
 * prepay", so whole lists compare in order. Requests are written with single quotes, and J
 * converts them before sending.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Localization.Resources;
using Cloud;
using FrontHost.Entities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.Transport.Tests
{
	// Payments, items, cancel, close and bill of a delivery created by Orders/CreateOrder, each a command through the cloud.
	[Collection(WholePathCollection.Name)]
	public sealed class DeliveryMoneyTests
	{
		/// <summary>
		/// Product, payment type and cancel cause ids; the names expected in the assertions, such
		/// as "Extra cheese" or "Client refused", show what the Front resolves them to.
		/// </summary>
		private const string Margherita = "53000000-0000-0000-0000-000000000001";
		private const string Cola = "53000000-0000-0000-0000-000000000003";
		private const string ExtraCheese = "53000000-0000-0000-0000-000000000011";
		private const string Cash = "61000000-0000-0000-0000-000000000001";
		private const string Card = "61000000-0000-0000-0000-000000000002";
		private const string ClientRefused = "64000000-0000-0000-0000-000000000001";
		/// <summary>
		/// Fixture shared by the collection, so each test creates its own order.
		/// </summary>
		private readonly WholePath path;

		public DeliveryMoneyTests(WholePath path) => this.path = path;

		// Requests are written with ' for " to keep them readable.
		private static string J(string json) => json.Replace('\'', '"');

		// A courier delivery of a Margherita (450) and two colas (2 x 90): 630.
		private Guid CreateDelivery(string payments = "[]")
		{
			var id = Guid.NewGuid();
			// Doubled braces in the interpolated parts become single braces; payments is inserted
			// as raw JSON ("[]" by default), and CompleteBefore is two hours from now in "s"
			// format.
			var status = path.Command("Orders/CreateOrder", J($"{{'Id':'{id}','DeliveryId':'{Guid.NewGuid()}','OrderServiceType':'DeliveryByCourier'," +
				"'DeliveryPoint':{'Address':{'Street':{'Id':'81000000-0000-0000-0000-000000000001'},'House':'1'}}," +
				$"'CompleteBefore':'{DateTime.Now.AddHours(2):s}','Phone':'+70000000010','Customer':{{'Type':'AnonymousCustomer','Name':'Test'}}," +
				$"'Items':[{{'Type':'ProductOrderItem','ProductId':'{Margherita}','Amount':1,'Price':450}},{{'Type':'ProductOrderItem','ProductId':'{Cola}','Amount':2,'Price':90}}]," +
				$"'Payments':{payments}}}"));
			Assert.Contains("SuccessCommandStatus", status.Body);
			return id;
		}

		/// <summary>
		/// Returns the reply, so the caller can find the upload by its correlation id.
		/// </summary>
		private Received Succeeds(string route, string json)
		{
			var status = path.Command(route, J(json));
			Assert.Contains("SuccessCommandStatus", status.Body);
			return status;
		}

		/// <summary>
		/// Waits up to WholePath.Timeout for the SaveOrder with this command's correlation id; only
		/// sums, ids and counts are read from it.
		/// </summary>
		private JObject SaveOrder(Received status) =>
			JObject.Parse(path.Cloud.WaitFor(r => r.CorrelationId == status.CorrelationId && r.Route == "Orders/SaveOrder", WholePath.Timeout).Body);

		/// <summary>
		/// The cast requires the id to belong to a DeliveryOrder.
		/// </summary>
		private DeliveryOrder Delivery(Guid id) => (DeliveryOrder)path.Front.Operations.GetOrderById(id);

		/// <summary>
		/// Each payment becomes type name, sum with no decimals, status, and " prepay" for a
		/// prepayment, for example "Card 330 New".
		/// </summary>
		private static string[] Payments(IOrder order) => order.Payments.Select(p => $"{p.Type.Name} {p.Sum:0} {p.Status}{(p.IsPrepay ? " prepay" : "")}").ToArray();

		/// <summary>
		/// Prints every cooking item with the default credentials, so later commands see the items
		/// as already printed.
		/// </summary>
		private void PrintItems(Guid id) => path.Front.Operations.PrintOrderItems(Delivery(id), Delivery(id).Items.OfType<IOrderCookingItem>().ToList(), path.Front.Operations.GetDefaultCredentials());

		[Fact]
		public void UpdateOrderPaymentsAddsExternalPrepaymentsProcessedAndUploadsTheOrder()
		{
			var id = CreateDelivery();

			var status = Succeeds("Orders/UpdateOrderPayments", $"{{'OrderId':'{id}','PaymentItems':[{{'Sum':100,'PaymentTypeId':'{Cash}','IsProcessedExternally':true}}," +
				$"{{'Sum':50,'PaymentTypeId':'{Card}','IsProcessedExternally':true}}]}}");

			// Externally processed items become processed prepays, and the upload sums them: 100 +
			// 50 = 150.
			Assert.Equal(new[] { "Cash 100 Processed prepay", "Card 50 Processed prepay" }, Payments(Delivery(id)));
			Assert.Equal(150m, (decimal)SaveOrder(status)["ProcessedPaymentsSum"]);
		}

		[Fact]
		public void ChangePaymentsReplacesThePaymentsAndProcessesTheNewPrepay()
		{
			var id = CreateDelivery($"[{{'Type':'CashPayment','PaymentTypeId':'{Cash}','Sum':630,'IsPrepay':true,'IsProcessedExternally':true}}]");

			var status = Succeeds("Orders/ChangePayments", $"{{'OrderId':'{id}','Payments':[{{'Type':'CashPayment','PaymentTypeId':'{Cash}','Sum':300,'IsPrepay':true,'IsProcessedExternally':true}}," +
				$"{{'Type':'CardPayment','PaymentTypeId':'{Card}','Sum':330}}]}}");

			// The original 630 prepay is gone, and only the new list remains: the prepay processed
			// and the card payment New.
			Assert.Equal(new[] { "Cash 300 Processed prepay", "Card 330 New" }, Payments(Delivery(id)));
			Assert.Equal(new[] { 300m, 330m }, SaveOrder(status)["Payments"].Select(p => (decimal)p["Sum"]));
		}

		[Fact]
		public void AddOrderPaymentsAddsPaymentsAndTips()
		{
			var id = CreateDelivery($"[{{'Type':'CashPayment','PaymentTypeId':'{Cash}','Sum':30}}]");

			var status = Succeeds("Orders/AddOrderPayments", $"{{'OrderId':'{id}','Payments':[{{'Type':'CashPayment','PaymentTypeId':'{Cash}','Sum':400}}," +
				$"{{'Type':'CardPayment','PaymentTypeId':'{Card}','Sum':200,'IsPrepay':true,'IsProcessedExternally':true}}]," +
				$"'Tips':[{{'Type':'CashTipsPayment','PaymentTypeId':'{Cash}','TipsTypeId':'67000000-0000-0000-0000-000000000001','Sum':50}}]}}");

			var order = Delivery(id);
			// The existing 30 stays first and new payments follow in request order; the tip goes
			// to Donations, not Payments, so the upload holds three payments.
			Assert.Equal(new[] { "Cash 30 New", "Cash 400 New", "Card 200 Processed prepay" }, Payments(order));
			Assert.Equal("Tips 50", order.Donations.Select(d => $"{d.DonationType.Name} {d.Sum:0}").Single());
			Assert.Equal(3, SaveOrder(status)["Payments"].Count());
		}

		[Fact]
		public void AddOrderItemsAddsItemsWithModifiersToTheDelivery()
		{
			var id = CreateDelivery();

			var status = Succeeds("Orders/AddOrderItems", $"{{'OrderId':'{id}','Items':[{{'Type':'ProductOrderItem','ProductId':'{Margherita}','Amount':2," +
				$"'Modifiers':[{{'ProductId':'{ExtraCheese}','Amount':1}}]}},{{'Type':'ProductOrderItem','ProductId':'{Cola}','Amount':1}}]}}");

			var order = Delivery(id);
			// Two original items plus two added; index 2 is the added Margherita carrying the
			// modifier.
			Assert.Equal(4, order.Items.Count);
			Assert.Equal("Extra cheese", ((IOrderProductItem)order.Items[2]).AssignedModifiers.Single().Product.Name);
			// 630 + 2 × 450 for the pizzas + 2 × 60 for one extra cheese on each pizza + 90 for
			// one cola = 1740.
			Assert.Equal(630m + 2 * 450 + 2 * 60 + 90, order.ResultSum);
			Assert.Equal(order.ResultSum, (decimal)SaveOrder(status)["Sum"]);
		}

		[Fact]
		public void AddOrderItemsWithNoItemsSucceedsAndLeavesTheDeliveryAsItWas()
		{
			var id = CreateDelivery();

			Succeeds("Orders/AddOrderItems", $"{{'OrderId':'{id}','Items':[]}}");

			// An empty item list succeeds, adds nothing and marks no problem.
			Assert.Equal((2, false), (Delivery(id).Items.Count, Delivery(id).HasProblem));
		}

		[Fact]
		public void AddOrderItemsToABanquetOrderAlsoUploadsItsReserve()
		{
			var reserveId = Guid.NewGuid();
			Succeeds("Orders/CreateReserve", $"{{'Id':'{reserveId}','Customer':{{'Type':'RegularCustomer','Name':'Banquet guest'}},'Phone':'+70000000011'," +
				$"'TableIds':['71000000-0000-0000-0000-000000000003'],'EstimatedStartTime':'{DateTime.Now.AddDays(1):s}','GuestsCount':4,'DurationInMinutes':120," +
				$"'Order':{{'Items':[{{'Type':'ProductOrderItem','ProductId':'{Margherita}','Amount':1}}]}}}}");
			// The reserve's order is found by the reserve id, and its Id is used as OrderId below.
			var order = path.Front.Operations.TryGetReserveByExternalId(reserveId).Order;

			var status = Succeeds("Orders/AddOrderItems", $"{{'OrderId':'{order.Id}','ReserveId':'{reserveId}','Items':[{{'Type':'ProductOrderItem','ProductId':'{Cola}','Amount':2}}," +
				$"{{'Type':'ProductOrderItem','ProductId':'{Margherita}','Amount':1,'Modifiers':[{{'ProductId':'{ExtraCheese}','Amount':1}}]}}]}}");

			// One item from the reserve plus two added gives three.
			Assert.Equal(3, path.Front.Operations.GetOrderById(order.Id).Items.Count);
			// For a banquet, the upload to wait for is Orders/SaveReserve.
			path.Cloud.WaitFor(r => r.CorrelationId == status.CorrelationId && r.Route == "Orders/SaveReserve", WholePath.Timeout);
		}

		[Fact]
		public void CancelOrderCancelsANewDeliveryWithItsCauseDeletingPaymentsAndWritingOffPrintedItems()
		{
			var id = CreateDelivery($"[{{'Type':'CashPayment','PaymentTypeId':'{Cash}','Sum':630,'IsPrepay':true,'IsProcessedExternally':true}}]");
			// Fully prepaid and printed, so the cancel must delete the payments and write off the
			// printed items.
			PrintItems(id);

			var status = Succeeds("Orders/CancelOrder", $"{{'OrderId':'{id}','CancelCauseId':'{ClientRefused}','CancelComment':'Changed mind'}}");

			var order = Delivery(id);
			Assert.Equal(DeliveryStatus.Cancelled, order.DeliveryStatus);
			// Cause name and comment are joined so that one assertion covers both.
			Assert.Equal("Client refused Changed mind", $"{order.CancelCause.Name} {order.CancelComment}");
			Assert.Empty(order.Payments);
			Assert.All(order.Items, i => Assert.Equal("Delivery cancelled.", i.DeletionMethod?.Comment));
			Assert.Equal(ClientRefused, (string)SaveOrder(status)["CancelInfo"]["Cause"]["Id"]);
		}

		[Fact]
		public void CancelOrderCancelsADeliveryAlreadyPaidAndSentThroughItsStorno()
		{
			var id = CreateDelivery($"[{{'Type':'CashPayment','PaymentTypeId':'{Cash}','Sum':630,'IsPrepay':true,'IsProcessedExternally':true}}]");
			PrintItems(id);
			var ops = path.Front.Operations;
			var credentials = ops.GetDefaultCredentials();
			var session = ops.CreateEditSession();
			// Courier, payment and sending are done directly through the Front's operations, not
			// through commands, so the cancel below is carried out as a storno order.
			session.ChangeDeliveryCourier(true, Delivery(id), ops.GetUserById(new Guid("40000000-0000-0000-0000-000000000003")));
			ops.SubmitChanges(session, credentials);
			ops.PayOrder(Delivery(id), false, credentials, null);
			ops.SendDelivery(Delivery(id), credentials);

			var status = Succeeds("Orders/CancelOrder", $"{{'OrderId':'{id}'}}");

			// The storno is the single delivery whose StornedOrderId is the original's id; it
			// keeps the DeliveryId and is the order that gets uploaded.
			var storno = ops.GetOrders(true, true).OfType<DeliveryOrder>().Single(o => o.StornedOrderId == id);
			Assert.Equal(DeliveryStatus.Cancelled, storno.DeliveryStatus);
			Assert.Equal(Delivery(id).DeliveryId, storno.DeliveryId);
			Assert.Empty(storno.Payments);
			Assert.All(storno.Items, i => Assert.True(i.Deleted));
			Assert.Equal(storno.Id, (Guid)SaveOrder(status)["Id"]);
		}

		[Fact]
		public void CloseOrderPaysAndClosesThePaidDelivery()
		{
			// Two cash payments of 500 and 130 make up exactly the 630 total.
			var id = CreateDelivery($"[{{'Type':'CashPayment','PaymentTypeId':'{Cash}','Sum':500}},{{'Type':'CashPayment','PaymentTypeId':'{Cash}','Sum':130}}]");

			var status = Succeeds("Orders/CloseOrder", $"{{'OrderId':'{id}'}}");

			Assert.Equal(OrderStatus.Closed, Delivery(id).Status);
			Assert.Equal(new[] { "Cash 500 Processed", "Cash 130 Processed" }, Payments(Delivery(id)));
			Assert.Equal(630m, (decimal)SaveOrder(status)["ProcessedPaymentsSum"]);
		}

		[Fact]
		public void PrintDeliveryBillPrintsTheItemsNotYetPrintedAndThenTheBill()
		{
			var id = CreateDelivery();
			// One more cola is added and left unprinted, so the bill command has to print it
			// before the bill.
			Succeeds("Orders/AddOrderItems", $"{{'OrderId':'{id}','Items':[{{'Type':'ProductOrderItem','ProductId':'{Cola}','Amount':1}}]}}");

			Succeeds("Orders/PrintDeliveryBill", $"{{'OrderId':'{id}'}}");

			Assert.Equal(OrderStatus.Bill, Delivery(id).Status);
			Assert.All(Delivery(id).Items, i => Assert.NotNull(i.PrintTime));
			// This order's print records, in order: the kitchen ticket for the new item, then the
			// bill.
			Assert.Equal(new[] { "Kitchen ticket", "Bill" }, path.Front.Printed.Where(p => p.OrderId == id).Select(p => p.Kind));
			Assert.Equal("Margherita x1 450; Cola 0.5 x2 180; Cola 0.5 x1 90; total 720, paid 0", path.Front.Printed.Last(p => p.OrderId == id).Text);
		}

		[Theory]
		[InlineData("Orders/UpdateOrderPayments", "'PaymentItems':[]")]
		[InlineData("Orders/ChangePayments", "'Payments':[]")]
		[InlineData("Orders/AddOrderPayments", "'Payments':[]")]
		[InlineData("Orders/AddOrderItems", "'Items':[]")]
		[InlineData("Orders/CancelOrder", "'CancelComment':'x'")]
		[InlineData("Orders/CloseOrder", "'DeliveryDate':null")]
		[InlineData("Orders/PrintDeliveryBill", "'OrderId2':null")]
		public void ACommandOnAnUnknownOrderReportsAnErrorAndUploadsNothing(string route, string rest)
		{
			// A fresh random id that no order has.
			var unknown = Guid.NewGuid();

			// Each row's member only completes the request body after OrderId.
			var status = path.Command(route, J($"{{'OrderId':'{unknown}',{rest}}}"));

			Assert.Contains("ErrorCommandStatus", status.Body);
			// The error reply names the missing order's id.
			Assert.Contains(unknown.ToString(), status.Body);
			Assert.DoesNotContain(path.Cloud.Received, r => r.CorrelationId == status.CorrelationId && r.Route == "Orders/SaveOrder");
		}

		// A failed payments or items change marks the delivery as having a problem, so that the operator sees it.
		[Theory]
		[InlineData("Orders/UpdateOrderPayments", "'PaymentItems':[{'Sum':10,'PaymentTypeId':'" + Cash + "','IsProcessedExternally':true},{'Sum':10,'PaymentTypeId':'61000000-0000-0000-0000-0000000000ff'}]")]
		[InlineData("Orders/AddOrderPayments", "'Payments':[{'Type':'CashPayment','PaymentTypeId':'" + Cash + "','Sum':10},{'Type':'CashPayment','PaymentTypeId':'61000000-0000-0000-0000-0000000000ff','Sum':10}]")]
		[InlineData("Orders/AddOrderItems", "'Items':[{'Type':'ProductOrderItem','ProductId':'" + Cola + "','Amount':1},{'Type':'ProductOrderItem','ProductId':'53000000-0000-0000-0000-0000000000ff','Amount':1}]")]
		public void AFailedChangeLeavesTheDeliveryUnchangedAndMarksItsProblem(string route, string rest)
		{
			// In each row the first entry has the shape of requests that succeed in other tests;
			// the assertions show that the failing second entry undoes the first too.
			var id = CreateDelivery();

			var status = path.Command(route, J($"{{'OrderId':'{id}',{rest}}}"));

			Assert.Contains("ErrorCommandStatus", status.Body);
			var order = Delivery(id);
			Assert.Empty(order.Payments);
			Assert.Equal(2, order.Items.Count);
			Assert.True(order.HasProblem);
			// The problem text must be one of the three localized messages, one for each route.
			Assert.Contains(order.ProblemComment, new[] { TransportLocalResources.ProblemUpdateDeliveryPayments, TransportLocalResources.ProblemAddOrderPayments, TransportLocalResources.ProblemAddOrderItems });
		}

		[Fact]
		public void UpdateOrderPaymentsSentAgainDoesNotAddTheProcessedPaymentsTwice()
		{
			var id = CreateDelivery();
			var request = $"{{'OrderId':'{id}','PaymentItems':[{{'Sum':100,'PaymentTypeId':'{Cash}','IsProcessedExternally':true}},{{'Sum':530,'PaymentTypeId':'{Card}','IsProcessedExternally':true}}]}}";

			Succeeds("Orders/UpdateOrderPayments", request);
			// Repeats the identical request; the processed payments must not be added a second
			// time.
			Succeeds("Orders/UpdateOrderPayments", request);

			Assert.Equal(new[] { "Cash 100 Processed prepay", "Card 530 Processed prepay" }, Payments(Delivery(id)));
		}

		[Fact]
		public void CloseOrderOfADeliveryNotFullyPaidFailsAndLeavesItOpen()
		{
			// 100 + 200 = 300 of the 630 total, so closing must fail.
			var id = CreateDelivery($"[{{'Type':'CashPayment','PaymentTypeId':'{Cash}','Sum':100}},{{'Type':'CashPayment','PaymentTypeId':'{Cash}','Sum':200}}]");

			var status = path.Command("Orders/CloseOrder", J($"{{'OrderId':'{id}'}}"));

			Assert.Contains("ErrorCommandStatus", status.Body);
			Assert.Equal(OrderStatus.New, Delivery(id).Status);
			// None of the payments is processed by the failed close.
			Assert.All(Delivery(id).Payments, p => Assert.Equal(PaymentStatus.New, p.Status));
		}

		[Fact]
		public void CancelOrderWithAnUnknownCauseFailsAndLeavesTheDeliveryAndItsPaymentsAsTheyWere()
		{
			var id = CreateDelivery($"[{{'Type':'CashPayment','PaymentTypeId':'{Cash}','Sum':630,'IsPrepay':true,'IsProcessedExternally':true}}]");

			var status = path.Command("Orders/CancelOrder", J($"{{'OrderId':'{id}','CancelCauseId':'64000000-0000-0000-0000-0000000000ff'}}"));

			// The reply names the exception type and the cause id that was sent.
			Assert.Contains("CancelOrderCommonException", status.Body);
			Assert.Contains("64000000-0000-0000-0000-0000000000ff", status.Body);
			Assert.NotEqual(DeliveryStatus.Cancelled, Delivery(id).DeliveryStatus);
			// The prepay survives the failed cancel unchanged.
			Assert.Equal(new[] { "Cash 630 Processed prepay" }, Payments(Delivery(id)));
		}
	}
}
