/*
 * Drives the Front through the shared WholePath fixture with cloud commands that each change one
 * field of a courier delivery. The tests then check both the Front's order and the
 * Orders/SaveOrder upload that the cloud receives with the same correlation id. Every test first
 * makes a fresh delivery through CreateDelivery, so tests in the collection share the fixture's
 * Front and cloud but never an order. Change sends a command through Status, asserts success and,
 * unless no upload is expected, waits for the matching SaveOrder and parses it with date parsing
 * turned off. Field and Text read a dotted property path off the Front entity by reflection and
 * turn it into comparable text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Cloud;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.Transport.Tests
{
    /// <summary>The cloud's commands that change one field of a delivery created by Orders/CreateOrder.</summary>
    [Collection(WholePathCollection.Name)]
    public sealed class DeliveryFieldTests
    {
        /// <summary>
        /// User ids sent in the courier, driver and operator commands; the expected names in the
        /// data rows show which Front user each one must resolve to.
        /// </summary>
        private const string Anna = "40000000-0000-0000-0000-000000000002";
        private const string Ivan = "40000000-0000-0000-0000-000000000003";
        /// <summary>
        /// An id that the assertions below show no Front user resolves to, which makes the courier
        /// and driver changes fail.
        /// </summary>
        private const string Unknown = "40000000-0000-0000-0000-0000000000ff";
        /// <summary>
        /// Fixture shared by the whole collection, so state such as restaurant settings and
        /// received uploads outlives a single test.
        /// </summary>
        private readonly WholePath path;

        public DeliveryFieldTests(WholePath path) => this.path = path;

        /// <summary>
        /// Each row holds the route, the command's fields after OrderId, a dotted property on the
        /// Front order, the expected text, and a dotted path in the uploaded order (or null when
        /// the upload isn't checked). One expected string serves both sides, so dates are compared
        /// as 's' text.
        /// </summary>
        [Theory]
        [InlineData("Orders/UpdateOrderProblem", "\"HasProblem\":true,\"Problem\":\"Call first\"", "ProblemComment", "Call first", "Problem.Description")]
        [InlineData("Orders/UpdateOrderCourier", "\"CourierId\":\"" + Ivan + "\"", "Courier.Name", "Ivan Courier", "CourierInfo.Courier.Name")]
        [InlineData("Orders/UpdateOrderEcs", "\"ServiceId\":\"a8000000-0000-0000-0000-0000000000e1\",\"ServiceName\":\"Fast couriers\"", "ExternalCourierServiceData",
            "[a8000000-0000-0000-0000-0000000000e1, Fast couriers]", null)]
        [InlineData("Orders/ChangeDeliveryConfirmTime", "\"ConfirmTime\":\"2030-12-31T18:05:00\"", "ConfirmTime", "2030-12-31T18:05:00", "WhenConfirmed")]
        [InlineData("Orders/ChangeDriverInfo", "\"DriverId\":\"" + Anna + "\"", "Courier.Name", "Anna Manager", "CourierInfo.Courier.Name")]
        [InlineData("Orders/ChangeDeliveryOperator", "\"OperatorId\":\"" + Anna + "\"", "DeliveryOperator.Name", "Anna Manager", "Operator.Name")]
        [InlineData("Orders/ChangeDeliveryComment", "\"Comment\":\"Leave at the door\"", "Comment", "Leave at the door", "Comment")]
        [InlineData("Orders/ChangeDeliveryPoint", "\"NewDeliveryPoint\":{\"Coordinates\":{\"Latitude\":55.75,\"Longitude\":37.62},\"Address\":{\"Street\":" +
            "{\"Id\":\"81000000-0000-0000-0000-000000000002\"},\"House\":\"17\",\"Flat\":\"40\"}}", "Address.Street.Name", "Garden street", "DeliveryPoint.Address.Street.Name")]
        [InlineData("Orders/ChangeCompleteBefore", "\"NewCompleteBefore\":\"2030-12-31T21:30:00\"", "ExpectedDeliverTime", "2030-12-31T21:30:00", "CompleteBefore")]
        [InlineData("Orders/ChangeServiceType", "\"Type\":\"ChangeServiceTypeDeliveryByClient\"", "OrderType.Name", "Pickup", "OrderType.Name")]
        public void ChangesTheFieldAndUploadsTheDelivery(string route, string fields, string frontField, string expected, string uploadedField)
        {
            var orderId = CreateDelivery();

            // Change has already asserted success and waited for this command's SaveOrder, so
            // saved is not null here.
            var saved = Change(route, orderId, fields);

            // Field walks a path such as "Courier.Name" as order.Courier and then .Name; Text
            // turns a DateTime such as 18:05 on 2030-12-31 into "2030-12-31T18:05:00", matching
            // the expected string.
            Assert.Equal(expected, Text(Field(path.Front.Operations.GetDeliveryOrderById(orderId), frontField)));
            // Only the ExternalCourierServiceData row passes null, so only its Front value is
            // checked.
            if (uploadedField != null)
                Assert.Equal(expected, (string)saved.SelectToken(uploadedField));
        }

        [Fact]
        public void KeepsTheExternalDataInTheFront()
        {
            var orderId = CreateDelivery();
            // Sets both keys first; uploads is false, so no SaveOrder is awaited for this route.
            Change("Orders/ChangeDeliveryExternalData", orderId, "\"ExternalData\":[{\"Key\":\"aggregator\",\"Value\":\"FoodRunner\",\"IsPublic\":true}," +
                "{\"Key\":\"aggregatorOrder\",\"Value\":\"FR-117\"}]", false);

            // Sending aggregatorOrder with an empty value: the assertions below show it removes
            // that key, while aggregator keeps its value.
            var status = Status("Orders/ChangeDeliveryExternalData", orderId, "\"ExternalData\":[{\"Key\":\"aggregator\",\"Value\":\"FoodRunner\"},{\"Key\":\"aggregatorOrder\",\"Value\":\"\"}]");

            Assert.Contains("SuccessCommandStatus", status.Body);
            var order = path.Front.Operations.GetDeliveryOrderById(orderId);
            Assert.Equal("FoodRunner", path.Front.Operations.TryGetOrderExternalDataByKey(order, "aggregator"));
            Assert.Null(path.Front.Operations.TryGetOrderExternalDataByKey(order, "aggregatorOrder"));
            // Looks only at what the cloud has received by now, without waiting, for any SaveOrder
            // tied to this command.
            Assert.DoesNotContain(path.Cloud.Received, r => r.CorrelationId == status.CorrelationId && r.Route == "Orders/SaveOrder");
        }

        // Every move UpdateDeliveryStatusProcessor knows, on one delivery paid on sending: ready (printed), on the way (paid and sent),
        // delivered at the given date, back on the way; the moves to the same status change nothing but still upload the delivery.
        [Fact]
        public void UpdateDeliveryStatusMovesTheDeliveryAsTheCloudSays()
        {
            var orderId = CreateDelivery();
            // Gives the delivery a courier before any status move, since it is sent on the way
            // further down.
            Change("Orders/UpdateOrderCourier", orderId, "\"CourierId\":\"" + Ivan + "\"");
            // Re-reads the order on each call, so every assertion sees the Front's current state.
            IDeliveryOrder Order() => path.Front.Operations.GetDeliveryOrderById(orderId);

            // The upload carries DeliveryStatus as numeric text: "1" for New here, "4" for OnWay
            // and "5" for Delivered below.
            Assert.Equal("1", (string)Change("Orders/UpdateDeliveryStatus", orderId, "\"DeliveryStatus\":\"New\"")["DeliveryStatus"]);
            // With payment on sending, ReadyForDelivery prints the items but leaves the status
            // New, and no upload is awaited.
            Change("Orders/UpdateDeliveryStatus", orderId, "\"DeliveryStatus\":\"ReadyForDelivery\"", false);
            Assert.All(Order().Items, item => Assert.NotNull(item.PrintTime));
            Assert.Equal(DeliveryStatus.New, Order().DeliveryStatus);
            // OnWay pays and sends: the delivery becomes OnWay and the order itself Closed.
            Change("Orders/UpdateDeliveryStatus", orderId, "\"DeliveryStatus\":\"OnWay\"", false);
            Assert.Equal(DeliveryStatus.OnWay, Order().DeliveryStatus);
            Assert.Equal(OrderStatus.Closed, Order().Status);
            // A second OnWay changes nothing but still uploads the delivery, with "4".
            Assert.Equal("4", (string)Change("Orders/UpdateDeliveryStatus", orderId, "\"DeliveryStatus\":\"OnWay\"")["DeliveryStatus"]);
            // Delivered without DeliveryDate is refused; the status stays OnWay and the failure is
            // kept as the delivery's problem.
            Assert.Contains("Delivery date was not specified", Status("Orders/UpdateDeliveryStatus", orderId, "\"DeliveryStatus\":\"Delivered\"").Body);
            Assert.Equal(DeliveryStatus.OnWay, Order().DeliveryStatus);
            Assert.True(Order().HasProblem);
            // WhenDelivered comes back exactly as sent because Change loads the JSON with
            // DateParseHandling.None.
            var delivered = Change("Orders/UpdateDeliveryStatus", orderId, "\"DeliveryStatus\":\"Delivered\",\"DeliveryDate\":\"2030-12-31T19:40:00\"");
            Assert.Equal("5", (string)delivered["DeliveryStatus"]);
            Assert.Equal("2030-12-31T19:40:00", (string)delivered["WhenDelivered"]);
            Assert.Equal(DeliveryStatus.Delivered, Order().DeliveryStatus);
            // Delivered again without a date succeeds here because the delivery is already
            // Delivered; compare the refused move from OnWay above.
            Assert.Equal("5", (string)Change("Orders/UpdateDeliveryStatus", orderId, "\"DeliveryStatus\":\"Delivered\"")["DeliveryStatus"]);
            // Moving back to OnWay also clears ActualDeliverTime.
            Change("Orders/UpdateDeliveryStatus", orderId, "\"DeliveryStatus\":\"OnWay\"");
            Assert.Equal(DeliveryStatus.OnWay, Order().DeliveryStatus);
            Assert.Null(Order().ActualDeliverTime);
        }

        [Fact]
        public void ReadyForDeliveryPreparesTheDeliveryWhenItIsPaidOnPreparing()
        {
            // The live settings object is changed after CreateDelivery and restored in finally, so
            // later tests on the shared fixture see OnSending again even if the command fails.
            var settings = path.Front.Restaurant.DeliverySettings;
            var orderId = CreateDelivery();
            settings.DeliveryPaymentTimeOption = DeliveryPaymentTimeOption.OnPrepare;
            try
            {
                Change("Orders/UpdateDeliveryStatus", orderId, "\"DeliveryStatus\":\"ReadyForDelivery\"", false);
            }
            finally
            {
                settings.DeliveryPaymentTimeOption = DeliveryPaymentTimeOption.OnSending;
            }

            // With payment on preparing, ReadyForDelivery moves the delivery to Waiting instead of
            // leaving it New.
            Assert.Equal(DeliveryStatus.Waiting, path.Front.Operations.GetDeliveryOrderById(orderId).DeliveryStatus);
        }

        // The processors that keep a failure in the delivery's problem, so that the Front's user sees it.
        [Theory]
        [InlineData(false, "Orders/UpdateDeliveryStatus", "\"DeliveryStatus\":\"OnWay\"", "order status was changed at the restaurant checkout", "delivery status")]
        [InlineData(true, "Orders/UpdateOrderCourier", "\"CourierId\":\"" + Unknown + "\"", "not found", "courier")]
        [InlineData(true, "Orders/ChangeDriverInfo", "\"DriverId\":\"" + Unknown + "\"", "not found", "courier")]
        [InlineData(true, "Orders/UpdateOrderEcs", "\"ServiceName\":\"Fast couriers\"", "Nullable object must have a value", "delivery service")]
        public void AFailedChangeIsReportedAndKeptAsTheDeliveryProblem(bool confirmed, string route, string fields, string error, string problem)
        {
            // The first row uses an unconfirmed delivery whose OnWay move fails with a message
            // about the checkout; the other rows use a confirmed one.
            var orderId = CreateDelivery(confirmed);
            // Read before the command, so the check at the end shows that the failure left the
            // status as it was.
            var before = path.Front.Operations.GetDeliveryOrderById(orderId).DeliveryStatus;

            var status = Status(route, orderId, fields);

            Assert.Contains("ErrorCommandStatus", status.Body);
            Assert.Contains(error, status.Body);
            var order = path.Front.Operations.GetDeliveryOrderById(orderId);
            Assert.True(order.HasProblem);
            // The problem text names what failed, for example "courier" for both the courier and
            // the driver route.
            Assert.Contains(problem, order.ProblemComment);
            Assert.Equal(before, order.DeliveryStatus);
        }

        [Fact]
        public void AProblemThatCannotBeSavedIsShownInTheFront()
        {
            // A unique text, so the message assertion can match only this test's problem among the
            // shared Front's messages.
            var problem = "Client is not answering " + Guid.NewGuid();

            // A fresh random id belongs to no order, so saving fails with "not found", yet the
            // problem text still appears as an Error message.
            var status = Status("Orders/UpdateOrderProblem", Guid.NewGuid(), "\"HasProblem\":true,\"Problem\":\"" + problem + "\"");

            Assert.Contains("ErrorCommandStatus", status.Body);
            Assert.Contains("not found", status.Body);
            Assert.Contains(path.Front.Messages, m => m.Kind == "Error" && m.Text == problem);
        }

        [Fact]
        public void TheSameProblemAgainChangesNothingAndUploadsNothing()
        {
            var orderId = CreateDelivery();
            Change("Orders/UpdateOrderProblem", orderId, "\"HasProblem\":true,\"Problem\":\"Call first\"");
            // The cast to the host entity exposes Revision, which proves that the repeat saves
            // nothing.
            var revision = ((FrontHost.Entities.Order)path.Front.Operations.GetDeliveryOrderById(orderId)).Revision;

            // The identical problem again still reports success.
            var status = Status("Orders/UpdateOrderProblem", orderId, "\"HasProblem\":true,\"Problem\":\"Call first\"");

            Assert.Contains("SuccessCommandStatus", status.Body);
            Assert.Equal(revision, ((FrontHost.Entities.Order)path.Front.Operations.GetDeliveryOrderById(orderId)).Revision);
            Assert.DoesNotContain(path.Cloud.Received, r => r.CorrelationId == status.CorrelationId && r.Route == "Orders/SaveOrder");
        }

        [Fact]
        public void PickupDropsTheCourierAndTheAddressAndCourierDeliveryNeedsAPoint()
        {
            var orderId = CreateDelivery();
            Change("Orders/UpdateOrderCourier", orderId, "\"CourierId\":\"" + Ivan + "\"");

            // Switching to pickup uploads CourierInfo and DeliveryPoint as JSON null.
            var saved = Change("Orders/ChangeServiceType", orderId, "\"Type\":\"ChangeServiceTypeDeliveryByClient\"");
            // Switching back to courier delivery without a point fails, and the reply mentions
            // deliveryPoint; the order read below is still Pickup.
            var back = Status("Orders/ChangeServiceType", orderId, "\"Type\":\"ChangeServiceTypeDeliveryByCourier\"");

            Assert.Equal(JTokenType.Null, saved["CourierInfo"].Type);
            Assert.Equal(JTokenType.Null, saved["DeliveryPoint"].Type);
            var order = path.Front.Operations.GetDeliveryOrderById(orderId);
            Assert.Null(order.Courier);
            Assert.Null(order.Address);
            Assert.Contains("deliveryPoint", back.Body);
            Assert.Equal("Pickup", order.OrderType.Name);
        }

        // A street the Front doesn't know: kept as the raw address on the empty street, or created when the cloud allows it.
        [Theory]
        [InlineData(false, "")]
        [InlineData(true, "Lane ")]
        public void ADeliveryPointOnAnUnknownStreet(bool autoCreateStreet, string expectedStreetPrefix)
        {
            var orderId = CreateDelivery();
            // An eight-character hex suffix makes the street name new on every run, so the Front
            // cannot already know it.
            var street = "Lane " + Guid.NewGuid().ToString("N").Substring(0, 8);

            // The street is sent by Name and City with no Id, so the Front has to match it by
            // name.
            Change("Orders/ChangeDeliveryPoint", orderId, "\"AutoCreateStreet\":" + (autoCreateStreet ? "true" : "false") +
                ",\"NewDeliveryPoint\":{\"Address\":{\"Street\":{\"Name\":\"" + street + "\",\"City\":\"Testgrad\"},\"House\":\"3\"}}");

            var address = path.Front.Operations.GetDeliveryOrderById(orderId).Address;
            // With the "" prefix this check always holds; the two lines below decide the row.
            Assert.StartsWith(expectedStreetPrefix, address.Street.Name);
            Assert.Equal(autoCreateStreet, address.Street.Name == street);
            // Without auto creation the street text must turn up in Line1 plus AdditionalInfo;
            // with it, it must not.
            Assert.Equal(!autoCreateStreet, (address.Line1 + address.AdditionalInfo)?.Contains(street) == true);
        }

        /// <summary>
        /// Makes a courier delivery of two items with a 630 cash payment, confirmed unless told
        /// otherwise, asserts the create succeeded and returns the new order id.
        /// </summary>
        private Guid CreateDelivery(bool confirmed = true)
        {
            var orderId = Guid.NewGuid();
            var json = new JObject
            {
                ["Id"] = orderId, ["DeliveryId"] = Guid.NewGuid(), ["OrderServiceType"] = "DeliveryByCourier", ["CompleteBefore"] = "2030-12-31T20:00:00",
                ["Phone"] = "+70000000200", ["Confirmed"] = confirmed, ["Customer"] = new JObject { ["Type"] = "RegularCustomer", ["Name"] = "Petr" },
                ["DeliveryPoint"] = JObject.Parse("{\"Address\":{\"Street\":{\"Id\":\"81000000-0000-0000-0000-000000000001\"},\"House\":\"9\"}}"),
                ["Items"] = new JArray(
                    new JObject { ["Type"] = "ProductOrderItem", ["ProductId"] = "53000000-0000-0000-0000-000000000001", ["ProductSizeId"] = "51000000-0000-0000-0000-000000000001",
                        ["Amount"] = 1, ["PositionId"] = Guid.NewGuid() },
                    new JObject { ["Type"] = "ProductOrderItem", ["ProductId"] = "53000000-0000-0000-0000-000000000003", ["Amount"] = 2, ["PositionId"] = Guid.NewGuid() }),
                ["Payments"] = JArray.Parse("[{\"Type\":\"CashPayment\",\"PaymentTypeId\":\"61000000-0000-0000-0000-000000000001\",\"Sum\":630}]")
            };
            // Passing the reply body as the assertion message shows the cloud's answer when the
            // create fails.
            var status = path.Command("Orders/CreateOrder", json.ToString(Formatting.None));
            Assert.True(status.Body.Contains("SuccessCommandStatus"), status.Body);
            return orderId;
        }

        /// <summary>
        /// The fields are inserted verbatim after OrderId, so they must already be valid JSON
        /// members with escaped quotes.
        /// </summary>
        private Received Status(string route, Guid orderId, string fields) => path.Command(route, "{\"OrderId\":\"" + orderId + "\"," + fields + "}");

        // Sends a change that must succeed; returns the delivery it uploads with the command's correlation id (null if none is expected).
        private JObject Change(string route, Guid orderId, string fields, bool uploads = true)
        {
            var status = Status(route, orderId, fields);
            Assert.True(status.Body.Contains("SuccessCommandStatus"), status.Body);
            if (!uploads)
                return null;
            // The correlation id ties the upload to this command and not to another test's; the
            // wait is bounded by WholePath.Timeout.
            var saved = path.Cloud.WaitFor(r => r.CorrelationId == status.CorrelationId && r.Route == "Orders/SaveOrder", WholePath.Timeout);
            // DateParseHandling.None keeps dates as the sent strings, for example
            // "2030-12-31T19:40:00", instead of DateTime values that would be reformatted.
            using (var reader = new JsonTextReader(new StringReader(saved.Body)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        /// <summary>
        /// At each step a null value, or a name that is not a public property, gives null instead
        /// of throwing.
        /// </summary>
        private static object Field(object entity, string field) =>
            field.Split('.').Aggregate(entity, (value, name) => value?.GetType().GetProperty(name)?.GetValue(value));

        /// <summary>
        /// A DateTime becomes the sortable "s" pattern in the invariant culture, anything else uses
        /// ToString, and null stays null.
        /// </summary>
        private static string Text(object value) => value is DateTime time ? time.ToString("s", CultureInfo.InvariantCulture) : value?.ToString();
    }
}
