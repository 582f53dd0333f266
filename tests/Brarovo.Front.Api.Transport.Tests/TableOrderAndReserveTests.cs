/*
 * End-to-end xUnit tests that drive the plug-in through the test cloud service and check both the
 * Front's state and the messages uploaded back to the cloud. Each test either sends a command
 * built from a stored JSON request file with fresh ids, or changes orders and reserves directly on
 * the Front. It then waits for the cloud's received messages by route and by correlation id.
 * Helpers open and close orders on the Front as staff would, and create reserves through the cloud
 * command. All tests share one WholePath fixture and one Front, so they rely on new ids rather
 * than on a clean state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Cloud;
using FrontHost.Entities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.Transport.Tests
{
    /// <summary>
    /// The collection attribute makes xUnit give every class in the collection the same WholePath
    /// instance and run those classes one after another, which the single plug-in per process
    /// needs.
    /// </summary>
    [Collection(WholePathCollection.Name)]
    public sealed class TableOrderAndReserveTests
    {
        /// <summary>
        /// External data key the tests read and write to mark an order as known to the cloud;
        /// ExternalId returns its value, and the tests treat null as unset.
        /// </summary>
        private const string ExternalIdKey = "iikoTransport.ExternalId";
        /// <summary>
        /// Shared fixture, built once for the collection and injected by xUnit through the
        /// constructor.
        /// </summary>
        private readonly WholePath path;

        public TableOrderAndReserveTests(WholePath path) => this.path = path;

        /// <summary>
        /// Operations facade of the in-memory Front; most Front reads and changes in these tests go
        /// through it.
        /// </summary>
        private IOperationService Front => path.Front.Operations;

        // stubs/Cloud/requests/<file> with the changes given (JSON path, JSON value) and its ids (those starting with the file's prefix) new.
        private static JObject Request(string file, params string[] changes)
        {
            // Starts at the test binaries' folder and climbs parents until one holds the request
            // file, so the stubs folder is found at any output depth; if no ancestor holds it,
            // Parent becomes null and the next check throws.
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "Cloud", "requests", file)))
                directory = directory.Parent;
            var text = File.ReadAllText(Path.Combine(directory.FullName, "stubs", "Cloud", "requests", file));
            var request = JObject.Parse(text);
            // Changes come in pairs of JSON path and JSON text. The value is parsed as JSON, so
            // strings need their own quotes ('…') and "null" gives a JSON null. An odd count sends
            // changes[i + 1] out of range, and a path that selects nothing leaves SelectToken
            // returning null, so Replace throws.
            for (var i = 0; i < changes.Length; i += 2)
                request.SelectToken(changes[i]).Replace(JToken.Parse(changes[i + 1]));
            // The first id prefix in the original file text that matches the pattern, such as
            // d1000000-0000-0000-0000-, is replaced throughout the changed request by the first 24
            // characters of a new GUID, which are its four leading groups with their hyphens. Ids
            // keep their last group, so they stay distinct within the file but differ from earlier
            // runs on the shared Front. Because the swap runs after the changes, a change value
            // with the same prefix is renamed too and still equals the file id it copies.
            return JObject.Parse(request.ToString().Replace(Regex.Match(text, "d[0-9]000000-0000-0000-0000-").Value, Guid.NewGuid().ToString().Substring(0, 24)));
        }

        /// <summary>
        /// A JObject is sent as its own text; any other object, such as an anonymous type, is first
        /// serialized with JObject.FromObject. The result is the command status the plug-in
        /// reports, not the later uploads.
        /// </summary>
        private Received Command(string route, object request) => path.Command(route, request is JObject json ? json.ToString() : JObject.FromObject(request).ToString());
        /// <summary>
        /// Blocks until the cloud has received a message on the route that the predicate accepts,
        /// or WholePath.Timeout passes; values read inside the predicate, such as an order's
        /// external id, are read when it is evaluated, not when Uploaded is called.
        /// </summary>
        private Received Uploaded(string route, Func<Received, bool> match) => path.Cloud.WaitFor(r => r.Route == route && match(r), WholePath.Timeout);
        /// <summary>
        /// Ties an upload to the command that caused it by the correlation id its command status
        /// carried.
        /// </summary>
        private Received Uploaded(string route, Guid correlationId) => Uploaded(route, r => r.CorrelationId == correlationId);
        /// <summary>
        /// Appends the number as the last digit, so TableId(2) gives
        /// 71000000-0000-0000-0000-000000000002; only 0 to 9 fit, since a two-digit number makes a
        /// 13-digit last group that Guid rejects.
        /// </summary>
        private static Guid TableId(int number) => new Guid($"71000000-0000-0000-0000-00000000000{number}");
        private string ExternalId(IOrder order) => Front.TryGetOrderExternalDataByKey(order, ExternalIdKey);


        // A waiter opens an order at the Front on a table, with one item of each product number.
        private IOrder OpenOrder(int table, params string[] productNumbers)
        {
            var session = Front.CreateEditSession();
            // The order is created on one table and referred to by the stub until SubmitChanges
            // resolves it; each product item below is attached to the guest added next.
            var stub = session.CreateOrder(new[] { Front.GetTableById(TableId(table)) }, null, false, null);
            var guest = session.AddOrderGuest(null, stub);
            // Each product number must match exactly one restaurant product, or Single throws;
            // every item has amount 1 and the first course.
            foreach (var number in productNumbers)
                session.AddOrderProductItem(Guid.NewGuid(), 1m, path.Front.Restaurant.Products.Single(p => p.Number == number), stub, guest, null, OrderItemCourse.First, null);
            // Nothing reaches the Front before SubmitChanges; Get maps the stub to the order it
            // created.
            return Front.SubmitChanges(session, Front.GetDefaultCredentials()).Get(stub);
        }

        // The cashier prints the items, takes cash for the order and closes it.
        private IOrder Close(IOrder order)
        {
            var credentials = Front.GetDefaultCredentials();
            // Printing comes first, so the closed order holds printed items.
            Front.PrintOrderItems(order, order.Items.OfType<IOrderCookingItem>(), credentials);
            var session = Front.CreateEditSession();
            // One external payment of the order's ResultSum with the first payment type covers the
            // whole sum; it is submitted before PayOrder closes the order.
            session.AddExternalPaymentItem(order.ResultSum, false, null, null, path.Front.Restaurant.PaymentTypes.First(), order, null, null);
            Front.SubmitChanges(session, credentials);
            Front.PayOrder(order, false, credentials, null);
            // Returns the same instance it was given, so callers keep using it after the close.
            return order;
        }

        private IReserve CreateReserve(string changeToken = "GuestsCount", string changeValue = "6")
        {
            // By default only GuestsCount is changed, to 6; callers may pass another path and
            // value instead. The reserve is read back by the request's Id, which Request has
            // already renewed, and Succeeded fails the test if the command was refused.
            var request = Request("create-reserve.json", changeToken, changeValue);
            WholePath.Succeeded(Command("Orders/CreateReserve", request));
            return Front.GetReserveById((Guid)request["Id"]);
        }

        [Fact]
        public void CreateTableOrder_OpensTheOrderOnItsTablesAndUploadsIt()
        {
            var request = Request("create-table-order.json");

            var status = Command("Orders/CreateTableOrder", request);

            WholePath.Succeeded(status);
            // The upload is matched to this command by correlation id; its Id is the Front order's
            // id, used next to read the order.
            var uploaded = JObject.Parse(Uploaded("Orders/SaveTableOrder", status.CorrelationId).Body);
            // Checks the first item's amount together with its first modifier's amount, as
            // uploaded.
            Assert.Equal((2m, 1m), ((decimal)uploaded["Items"][0]["Amount"], (decimal)uploaded["Items"][0]["Modifiers"][0]["Amount"]));
            var order = Front.GetOrderById((Guid)uploaded["Id"]);
            Assert.Equal((string)request["ExternalId"], ExternalId(order));
            Assert.Equal(new[] { 1, 2 }, order.Tables.Select(t => t.Number));
            Assert.Equal(new[] { "Margherita", "Cola 0.5" }, order.Items.Cast<ProductItem>().Select(i => i.Product.Name));
            // ExternalNumber is read through the concrete Order type.
            Assert.Equal((3, "T-1", "Common"), (order.EstimatedGuestsCount, ((Order)order).ExternalNumber, order.OrderType.Name));
            Assert.Equal("Olga", Front.GetClientById(order.CustomerIds.Single()).Name);
        }

        /// <summary>
        /// Each case breaks the valid request one way: an unknown second table, no phone, or a
        /// second item repeating a position id. The last case works because Request renames the
        /// value's prefix along with the file's ids.
        /// </summary>
        [Theory]
        [InlineData("TableIds[1]", "'71000000-0000-0000-0000-0000000000ff'", "ITable with id 71000000-0000-0000-0000-0000000000ff not found")]
        [InlineData("Phone", "null", "Customer phone not specified.")]
        [InlineData("Items[1].PositionId", "'d1000000-0000-0000-0000-0000000000a1'", "not unique")]
        public void CreateTableOrder_BadRequest_IsReportedAsTableOrderErrorAndOpensNothing(string token, string value, string error)
        {
            var request = Request("create-table-order.json", token, value);

            var status = Command("Orders/CreateTableOrder", request);

            // A bad request is reported twice: as an error command status and as a
            // SetTableOrderError upload keyed by the request's ExternalId, since there is no order
            // id to use.
            Assert.Contains("ErrorCommandStatus", status.Body);
            var uploaded = JObject.Parse(Uploaded("Orders/SetTableOrderError", status.CorrelationId).Body);
            Assert.Equal((string)request["ExternalId"], (string)uploaded["Id"]);
            Assert.Contains(error, (string)uploaded["Message"]);
            // Afterwards no order on the Front carries the request's external id.
            Assert.DoesNotContain(Front.GetOrders(true, false), o => ExternalId(o) == (string)request["ExternalId"]);
        }

        [Fact]
        public void InitTableOrder_GivesTheOpenOrdersOnTheTablesAnExternalIdAndTheNotifierUploadsThem()
        {
            // Both orders are opened directly on the Front, so they have no external id until the
            // command gives them one.
            var orders = new[] { OpenOrder(1, "101"), OpenOrder(2, "201") };

            WholePath.Succeeded(Command("Orders/InitTableOrder", new { TableIds = new[] { TableId(1), TableId(2) } }));

            // Each order must be uploaded with its id and the external id it now holds; ExternalId
            // runs inside the predicate, so it reads the value the command set.
            foreach (var order in orders)
                Uploaded("Orders/SaveTableOrder", r => r.Body.Contains($"\"Id\":\"{order.Id}\"") && r.Body.Contains($"\"ExternalId\":\"{ExternalId(order)}\""));
        }

        [Fact]
        public void InitTableOrder_LeavesClosedAndBanquetOrdersAndKeepsAnExternalIdGiven()
        {
            // Three orders share table 2: a closed one, the order of a banquet reserve booked on
            // that table, and an open one that already has an external id.
            var closed = Close(OpenOrder(2, "201"));
            // The table id is wrapped in quotes so the JSON value is a string.
            var request = Request("create-banquet.json", "TableIds[0]", $"'{TableId(2)}'");
            WholePath.Succeeded(Command("Orders/CreateReserve", request));
            var banquet = Front.GetReserveById((Guid)request["Id"]).Order;
            var given = OpenOrder(2, "101");
            Front.AddOrderExternalData(ExternalIdKey, new ExternalDataItem("5eed0000-0000-0000-0000-000000000001", false), given, Front.GetDefaultCredentials());

            WholePath.Succeeded(Command("Orders/InitTableOrder", new { TableIds = new[] { TableId(2), TableId(3) } }));

            // Closed and banquet orders get no external id, and the id already given is kept
            // rather than replaced.
            Assert.Null(ExternalId(closed));
            Assert.Null(ExternalId(banquet));
            Assert.Equal("5eed0000-0000-0000-0000-000000000001", ExternalId(given));
        }

        [Fact]
        public void InitTableOrderByPosOrder_GivesTheOrdersNamedAnExternalId()
        {
            // Both orders sit on the same table, so only naming by order id tells them apart; the
            // command's second id matches no order, and the command still succeeds.
            var order = OpenOrder(3, "102");
            var other = OpenOrder(3, "102");

            WholePath.Succeeded(Command("Orders/InitTableOrderByPosOrder", new { PosOrderIds = new[] { order.Id, Guid.NewGuid() } }));

            Uploaded("Orders/SaveTableOrder", r => r.Body.Contains($"\"Id\":\"{order.Id}\"") && r.Body.Contains($"\"ExternalId\":\"{ExternalId(order)}\""));
            Assert.Null(ExternalId(other));
        }

        [Fact]
        public void AddCustomerToTableOrder_AddsTheClientToTheOrder()
        {
            var order = OpenOrder(1, "101");
            // Ticks modulo 10^10 give up to ten digits that change between runs, so the phone does
            // not match a client left by earlier runs.
            var phone = "+7" + DateTime.Now.Ticks % 10000000000;

            WholePath.Succeeded(Command("Orders/AddCustomerToTableOrder", new { OrderId = order.Id, Customer = new { Type = "RegularCustomer", Name = "Boris", Surname = "Petrov", Phone = phone } }));

            // The order is read again by id and must carry exactly one customer.
            var client = Front.GetClientById(Front.GetOrderById(order.Id).CustomerIds.Single());
            Assert.Equal(("Boris", "Petrov", phone), (client.Name, client.Surname, client.Phones.Single().Value));
        }

        [Fact]
        public void ChangeTableOrderExternalData_SetsReplacesAndRemovesTheKeys()
        {
            var order = OpenOrder(1, "201");
            Front.AddOrderExternalData("old", new ExternalDataItem("1", false), order, Front.GetDefaultCredentials());
            Front.AddOrderExternalData("gone", new ExternalDataItem("2", false), order, Front.GetDefaultCredentials());

            // An empty Value removes the key, an existing key is overwritten and an unknown key is
            // added, so the three reads give "3", null and "4".
            WholePath.Succeeded(Command("Orders/ChangeTableOrderExternalData", new
            {
                OrderId = order.Id,
                ExternalData = new[] { new { Key = "old", Value = "3", IsPublic = false }, new { Key = "gone", Value = "", IsPublic = false }, new { Key = "new", Value = "4", IsPublic = true } }
            }));

            Assert.Equal(("3", null, "4"), (Front.TryGetOrderExternalDataByKey(order, "old"), Front.TryGetOrderExternalDataByKey(order, "gone"), Front.TryGetOrderExternalDataByKey(order, "new")));
        }

        [Fact]
        public void CancelTableOrder_DeletesTheOrderAndUploadsIt()
        {
            var request = Request("create-table-order.json");
            // The order is created through the cloud command first, so it carries an external id;
            // its id is taken from that command's SaveTableOrder upload.
            var order = Front.GetOrderById((Guid)JObject.Parse(Uploaded("Orders/SaveTableOrder", Command("Orders/CreateTableOrder", request).CorrelationId).Body)["Id"]);

            var status = Command("Orders/CancelTableOrder", new { OrderId = order.Id });

            WholePath.Succeeded(status);
            Assert.Equal(OrderStatus.Deleted, Front.GetOrderById(order.Id).Status);
            // Besides the Front status, the cancel produces a SaveTableOrder upload with Deleted
            // as an integer and a SetTableOrderDeleted upload for the order id.
            Assert.Equal((int)OrderStatus.Deleted, (int)JObject.Parse(Uploaded("Orders/SaveTableOrder", status.CorrelationId).Body)["Status"]);
            Uploaded("Orders/SetTableOrderDeleted", r => r.Body.Contains($"\"Id\":\"{order.Id}\""));
        }

        [Fact]
        public void CancelTableOrder_OfAClosedOrder_StornoesItAndDeletesTheCopyWithItsPrintedItemsAndPayments()
        {
            var order = OpenOrder(3, "101", "201");
            // Gives the order an external id, as orders created by the cloud have, before it is
            // closed.
            Front.AddOrderExternalData(ExternalIdKey, new ExternalDataItem(Guid.NewGuid().ToString(), false), order, Front.GetDefaultCredentials());
            Close(order);

            var status = Command("Orders/CancelTableOrder", new { OrderId = order.Id, RemovalComment = "Refund" });

            WholePath.Succeeded(status);
            // Cancelling a closed order stores a storno copy; the upload for this command carries
            // the copy's id, not the original's.
            var copy = Front.GetOrderById((Guid)JObject.Parse(Uploaded("Orders/SaveTableOrder", status.CorrelationId).Body)["Id"]);
            // The copy is deleted and points back to the closed order; it holds no payments, and
            // every item is deleted with the removal comment.
            Assert.Equal((OrderStatus.Deleted, order.Id), (copy.Status, copy.StornedOrderId));
            Assert.Empty(copy.Payments);
            Assert.All(copy.Items, i => Assert.Equal((true, "Refund"), (i.Deleted, i.DeletionMethod.Comment)));
        }

        [Theory]
        [InlineData("Orders/AddCustomerToTableOrder", "{'Customer':{'Type':'RegularCustomer','Name':'Nobody','Phone':'+700'}}")]
        [InlineData("Orders/ChangeTableOrderExternalData", "{'ExternalData':[{'Key':'a','Value':'b'}]}")]
        [InlineData("Orders/CancelTableOrder", "{}")]
        public void TableOrderCommand_OnAnUnknownOrder_ReportsTheOrderNotFound(string route, string request)
        {
            var json = JObject.Parse(request);
            // Each route gets a fresh OrderId that matches no order; the error text must contain
            // that id followed by "not found".
            json["OrderId"] = Guid.NewGuid();

            var status = Command(route, json);

            Assert.Contains("ErrorCommandStatus", status.Body);
            Assert.Contains($"{json["OrderId"]} not found", status.Body);
        }

        [Fact]
        public void CreateReserve_BooksTheTablesAndUploadsTheReserve()
        {
            var request = Request("create-reserve.json");

            var status = Command("Orders/CreateReserve", request);

            WholePath.Succeeded(status);
            // request["Id"] gives the id's plain text, so the upload must contain the ReserveId
            // property with that value.
            Assert.Contains("\"ReserveId\":\"" + request["Id"], Uploaded("Orders/SaveReserve", status.CorrelationId).Body);
            var reserve = Front.GetReserveById((Guid)request["Id"]);
            // Duration is compared in minutes; the other values come from the unchanged request
            // file.
            Assert.Equal((ReserveStatus.New, false, 6, "Cake at 20:00", 180d, true, "Birthday", "Vera"),
                (reserve.Status, reserve.IsBanquet, reserve.GuestsCount, reserve.Comment, reserve.Duration.TotalMinutes, reserve.ShouldRemind, reserve.ActivityType, reserve.Client.Name));
            Assert.Equal(new[] { 1, 2 }, reserve.Tables.Select(t => t.Number));
        }

        [Theory]
        [InlineData("Customer.Phone", "null", "Phone", "null", "Customer phone not specified.")]
        [InlineData("Customer.Name", "null", "Phone", "'+79990000077'", "Customer name not specified.")]
        public void CreateReserve_BadCustomer_IsReportedAsReserveErrorAndBooksNothing(string token, string value, string token2, string value2, string error)
        {
            // Each case nulls one customer field and sets the top-level Phone as given, so the
            // error named is the one expected.
            var request = Request("create-reserve.json", token, value, token2, value2);

            var status = Command("Orders/CreateReserve", request);

            Assert.Contains("ErrorCommandStatus", status.Body);
            Assert.Contains(error, Uploaded("Orders/SetReserveError", status.CorrelationId).Body);
            // TryGetReserveById returns null here, so no reserve with the request's id was booked.
            Assert.Null(Front.TryGetReserveById((Guid)request["Id"]));
        }

        [Fact]
        public void ChangeReserveTables_MovesTheReserveAndUploadsIt()
        {
            var reserve = CreateReserve();

            var status = Command("Orders/ChangeReserveTables", new { ReserveId = reserve.Id, TableIds = new[] { TableId(2), TableId(3) } });

            WholePath.Succeeded(status);
            Assert.Equal(new[] { 2, 3 }, Front.GetReserveById(reserve.Id).Tables.Select(t => t.Number));
            // The upload lists the new tables in request order, each with its restaurant section
            // id.
            var tables = JObject.Parse(Uploaded("Orders/SaveReserve", status.CorrelationId).Body)["Tables"];
            Assert.Equal(new[] { TableId(2), TableId(3) }, tables.Select(t => (Guid)t["Id"]));
            Assert.All(tables, t => Assert.Equal("70000000-0000-0000-0000-000000000001", (string)t["RestaurantSectionId"]));
        }

        [Fact]
        public void ChangeReserveEstimatedStartTime_MovesTheReserveAndUploadsIt()
        {
            var reserve = CreateReserve();

            WholePath.Succeeded(Command("Orders/ChangeReserveEstimatedStartTime", new { ReserveId = reserve.Id, NewEstimatedStartTime = new DateTime(2026, 12, 24, 20, 30, 0) }));

            Assert.Equal(new DateTime(2026, 12, 24, 20, 30, 0), Front.GetReserveById(reserve.Id).EstimatedStartTime);
            // The upload is matched by reserve id and by the text of the new start time, not by
            // correlation id.
            Uploaded("Orders/SaveReserve", r => r.Body.Contains($"\"Id\":\"{reserve.Id}\"") && r.Body.Contains("\"EstimatedStartTime\":\"2026-12-24T20:30:00"));
        }

        /// <summary>
        /// Each cloud reason maps to a Front reason and to the integer the upload carries; an
        /// unrecognised name gives Other and 0.
        /// </summary>
        [Theory]
        [InlineData("NotCome", ReserveCancelReason.ClientNotAppeared, 2)]
        [InlineData("ClientRefused", ReserveCancelReason.ClientRefused, 1)]
        [InlineData("Unknown", ReserveCancelReason.Other, 0)]
        public void CancelReserve_ClosesTheReserveAndUploadsItWithTheReason(string reason, ReserveCancelReason frontReason, int uploadedReason)
        {
            var reserve = CreateReserve();

            var status = Command("Orders/CancelReserve", new JObject { ["ReserveId"] = reserve.Id, ["CancelReason"] = reason });

            WholePath.Succeeded(status);
            // The instance returned by CreateReserve is read without fetching it again, so it must
            // reflect the Front's change.
            Assert.Equal((ReserveStatus.Closed, frontReason), (reserve.Status, reserve.CancelReason));
            var uploaded = JObject.Parse(Uploaded("Orders/SaveReserve", status.CorrelationId).Body);
            // A cancelled reserve is uploaded with Status 2 whatever the reason.
            Assert.Equal((2, uploadedReason), ((int)uploaded["Status"], (int)uploaded["CancelReason"]));
        }

        [Fact]
        public void CreateReserve_WithAnOrder_CreatesABanquetAndChangeBanquetOrderItemsReplacesItsItems()
        {
            var request = Request("create-banquet.json");
            WholePath.Succeeded(Command("Orders/CreateReserve", request));
            var banquet = Front.GetReserveById((Guid)request["Id"]);
            // The banquet request creates an order with the reserve, with 4 estimated guests and a
            // result sum of 1260.
            Assert.Equal((true, true, 4, 1260m), (banquet.IsBanquet, banquet.Order.IsBanquetOrder, banquet.Order.EstimatedGuestsCount, banquet.Order.ResultSum));

            // The item list is replaced, not appended: afterwards only the two new products
            // remain, and the upload carries the new sum of 2100.
            var status = Command("Orders/ChangeBanquetOrderItems", new JObject
            {
                ["OrderId"] = banquet.Order.Id, ["ReserveId"] = banquet.Id,
                ["Items"] = JArray.Parse("[{'Type':'ProductOrderItem','ProductId':'53000000-0000-0000-0000-000000000002','Amount':3}," +
                                         "{'Type':'ProductOrderItem','ProductId':'53000000-0000-0000-0000-000000000003','Amount':6}]")
            });

            WholePath.Succeeded(status);
            Assert.Equal(new[] { "Pepperoni", "Cola 0.5" }, banquet.Order.Items.Cast<ProductItem>().Select(i => i.Product.Name));
            Assert.Equal(2100m, (decimal)JObject.Parse(Uploaded("Orders/SaveReserve", status.CorrelationId).Body)["Order"]["Sum"]);
        }

        [Fact]
        public void ChangeBanquetOrderItems_OnAReserveWithoutOrder_IsRefused()
        {
            var reserve = CreateReserve();
            var order = OpenOrder(1, "101");

            // The reserve has no order, and the order is a plain table order; after the refusal
            // the order must still hold its single item.
            var status = Command("Orders/ChangeBanquetOrderItems", new { OrderId = order.Id, ReserveId = reserve.Id, Items = new object[0] });

            Assert.Contains("Operation allowed only for banquets.", status.Body);
            Assert.Single(Front.GetOrderById(order.Id).Items);
        }

        [Theory]
        [InlineData("Orders/CancelReserve", "{'CancelReason':'ClientRefused'}")]
        [InlineData("Orders/ChangeReserveTables", "{'TableIds':['71000000-0000-0000-0000-000000000003']}")]
        [InlineData("Orders/ChangeReserveEstimatedStartTime", "{'NewEstimatedStartTime':'2026-12-25T19:00:00'}")]
        public void ReserveCommand_OnAClosedReserve_IsRefusedAndChangesNothing(string route, string request)
        {
            var reserve = CreateReserve();
            // The reserve is closed on the Front directly, so each command then meets a reserve in
            // status Closed.
            Front.CancelReserve(reserve, ReserveCancelReason.ClientRefused, Front.GetDefaultCredentials());
            var json = JObject.Parse(request);
            json["ReserveId"] = reserve.Id;

            var status = Command(route, json);

            Assert.Contains("in status Closed", status.Body);
            // Tables, start time and reason must still be those set at creation and cancellation.
            Assert.Equal(("1,2", new DateTime(2026, 12, 24, 19, 0, 0), ReserveCancelReason.ClientRefused),
                (string.Join(",", reserve.Tables.Select(t => t.Number)), reserve.EstimatedStartTime, reserve.CancelReason));
        }

        [Theory]
        [InlineData("Orders/CancelReserve", "{'CancelReason':'ClientRefused'}", "not found")]
        [InlineData("Orders/ChangeReserveTables", "{'TableIds':['71000000-0000-0000-0000-000000000003']}", "not found")]
        [InlineData("Orders/ChangeReserveEstimatedStartTime", "{'NewEstimatedStartTime':'2026-12-25T19:00:00'}", "not found")]
        [InlineData("Orders/ChangeReserveTables", "{'TableIds':['71000000-0000-0000-0000-000000000003','71000000-0000-0000-0000-0000000000ff']}", "tables were not found: 71000000-0000-0000-0000-0000000000ff")]
        public void ReserveCommand_WithAnUnknownReserveOrTable_ReportsIt(string route, string request, string error)
        {
            var json = JObject.Parse(request);
            // Only the table case needs a real reserve, so that the unknown table is the sole
            // failure; the others use a random reserve id.
            json["ReserveId"] = error.Contains("tables") ? CreateReserve().Id : Guid.NewGuid();

            var status = Command(route, json);

            Assert.Contains("ErrorCommandStatus", status.Body);
            Assert.Contains(error, status.Body);
        }

        [Fact]
        public void TableOrderChangeNotifier_UploadsFrontChangesOfTheCloudsOrdersOnly()
        {
            var ours = OpenOrder(3, "101");
            var foreign = OpenOrder(3, "101");
            // Only ours gets the cloud external id; foreign stays without one.
            Front.AddOrderExternalData(ExternalIdKey, new ExternalDataItem(Guid.NewGuid().ToString(), false), ours, Front.GetDefaultCredentials());
            var credentials = Front.GetDefaultCredentials();

            // The same change, one item of product 102, is made on both orders through the Front
            // rather than through a command.
            foreach (var order in new[] { ours, foreign })
            {
                var session = Front.CreateEditSession();
                session.AddOrderProductItem(Guid.NewGuid(), 1m, path.Front.Restaurant.Products.Single(p => p.Number == "102"), order, order.Guests.Single(), null, OrderItemCourse.First, null);
                Front.SubmitChanges(session, credentials);
            }

            // Ours must be uploaded with the new sum after the added item.
            Uploaded("Orders/SaveTableOrder", r => r.Body.Contains($"\"Id\":\"{ours.Id}\"") && r.Body.Contains("\"Sum\":970.0"));
            Front.DeleteOrder(ours, credentials);
            Uploaded("Orders/SetTableOrderDeleted", r => r.Body.Contains($"\"Id\":\"{ours.Id}\""));
            // Checked last, after the waits above, so foreign's change has had time to produce an
            // upload if one were sent.
            Assert.DoesNotContain(path.Cloud.Received, r => r.Route == "Orders/SaveTableOrder" && r.Body.Contains(foreign.Id.ToString()));
        }

        [Fact]
        public void ReserveChangeNotifier_UploadsFrontChangesAndDeletionOfReserves()
        {
            // Created with 5 guests and then changed to 9 on the Front, so an upload showing 9 can
            // only come from the Front change.
            var reserve = CreateReserve("GuestsCount", "5");
            var session = Front.CreateEditSession();
            session.ChangeReserveGuestsCount(9, reserve);
            Front.SubmitChanges(session, Front.GetDefaultCredentials());

            Uploaded("Orders/SaveReserve", r => r.Body.Contains($"\"Id\":\"{reserve.Id}\"") && r.Body.Contains("\"GuestsCount\":9"));
            // Deleting through the host rather than the operations facade must still produce a
            // SetReserveDeleted upload.
            path.Front.DeleteReserve(reserve.Id);
            Uploaded("Orders/SetReserveDeleted", r => r.Body.Contains($"\"Id\":\"{reserve.Id}\""));
        }
    }
}
