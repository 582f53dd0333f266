/*
 * Drives the Orders/CreateOrder command end to end through the shared WholePath fixture and checks
 * both the delivery the Front host builds and the messages it sends back to the cloud stub.
 * NewRequest builds each request from the create-order.json stub, patches the fields a test asks
 * for, and gives it fresh ids. Create sends the command and returns its status. Uploaded then
 * waits for a matching message that the host published to the cloud. Delivery reads the resulting
 * order back from the Front's operations. All tests belong to the WholePath collection, so xUnit
 * runs them one after another against the same host and data.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.Exceptions;
using Cloud;
using FrontHost.Entities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.Transport.Tests
{
    [Collection(WholePathCollection.Name)]
    public sealed class DeliveryOrderTests
    {
        /// <summary>
        /// Every occurrence of this prefix in a request is replaced by the first 24 characters of a
        /// new Guid, the same length as the prefix, so the ids stay well-formed Guids and differ
        /// between tests sharing the host.
        /// </summary>
        private const string IdPrefix = "a7000000-0000-0000-0000-";
        private readonly WholePath path;

        public DeliveryOrderTests(WholePath path) => this.path = path;

        // stubs/Cloud/requests/create-order.json with the changes given (JSON path, JSON value) and ids of its own.
        private static JObject NewRequest(params string[] changes)
        {
            // Walks up from the test binaries' folder until the stub file is found; if no ancestor
            // has it, Parent becomes null and the next FullName throws.
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "Cloud", "requests", "create-order.json")))
                directory = directory.Parent;
            var request = JObject.Parse(File.ReadAllText(Path.Combine(directory.FullName, "stubs", "Cloud", "requests", "create-order.json")));
            // Changes come in pairs of a JSON path and a JSON literal, so an odd count indexes
            // past the end. A path that selects an existing token has that token replaced;
            // otherwise the whole path string becomes a new top-level property name. For example,
            // ("Payments[0].Sum", "0") replaces the existing sum, and "null" gives a JSON null
            // rather than removing the token.
            for (var i = 0; i < changes.Length; i += 2)
                if (request.SelectToken(changes[i]) is JToken token)
                    token.Replace(JToken.Parse(changes[i + 1]));
                else
                    request[changes[i]] = JToken.Parse(changes[i + 1]);
            // The id rewrite runs on the text after the changes, so an id written in a change with
            // IdPrefix gets the same new prefix as the stub's own ids and still matches them.
            return JObject.Parse(request.ToString().Replace(IdPrefix, Guid.NewGuid().ToString().Substring(0, IdPrefix.Length)));
        }

        /// <summary>
        /// Returns the command status the host answers with; tests read its Route, Body and
        /// CorrelationId.
        /// </summary>
        private Received Create(JObject request) => path.Command("Orders/CreateOrder", request.ToString());
        /// <summary>
        /// The rejection theory expects null here for an order that was never created; casting null
        /// gives null.
        /// </summary>
        private DeliveryOrder Delivery(JObject request) => (DeliveryOrder)path.Front.Operations.TryGetDeliveryOrderById((Guid)request["Id"]);
        /// <summary>
        /// Each received message on the route has its body parsed before match sees it; the wait is
        /// bounded by WholePath.Timeout.
        /// </summary>
        private Received Uploaded(string route, Func<JObject, bool> match) => path.Cloud.WaitFor(r => r.Route == route && match(JObject.Parse(r.Body)), WholePath.Timeout);

        [Fact]
        public void CreateOrder_CreatesTheDeliveryInTheFrontAndUploadsIt()
        {
            var request = NewRequest();

            var status = Create(request);

            Assert.Equal("Commands/CreateDeliveryCommandStatus", status.Route);
            Assert.Contains("SuccessCommandStatus", status.Body);
            // Matching on the request's Id and comparing correlation ids ties this upload to the
            // command just sent.
            var created = Uploaded("Orders/OrderCreated", o => (string)o["Id"] == (string)request["Id"]);
            Assert.Equal(status.CorrelationId, created.CorrelationId);
            var delivery = Delivery(request);
            Assert.Equal((Guid)request["DeliveryId"], delivery.DeliveryId);
            Assert.Equal(("Olga", "+70000000100"), (delivery.Client.Name, delivery.Client.Phones.Single().Value));
            Assert.Equal(("Main street", "5", "12", "Near the park"), (delivery.Address.Street.Name, delivery.Address.House, delivery.Address.Flat, delivery.Address.AdditionalInfo));
            // Product items come back in the request's order; the combo's items are the third and
            // fourth.
            Assert.Equal(new[] { "Margherita", "Cola 0.5", "Pepperoni", "Cola 0.5" }, delivery.Items.Cast<ProductItem>().Select(i => i.Product.Name));
            Assert.Equal(new[] { "Extra cheese", "Thick crust" }, delivery.Items.Cast<ProductItem>().First().AssignedModifiers.Select(m => m.Product.Name));
            Assert.Equal(new[] { delivery.Items[2].Id, delivery.Items[3].Id }, delivery.Combos.Single().OrderRootItemsByGroups.Values);
            // One cash payment, whose 1500 sum equals the order's result sum.
            Assert.Equal(("Cash", 1500m, 1500m), (delivery.Payments.Single().Type.Name, delivery.Payments.Single().Sum, delivery.ResultSum));
        }

        [Fact]
        public void CreateOrder_SameCommandDeliveredAgain_IsSkippedByTheDuplicateChecker()
        {
            var request = NewRequest();
            var first = Create(request);

            // Republishes the identical body under the first command's correlation id, as a
            // redelivered message would arrive.
            path.Cloud.Publish("Orders/CreateOrder", request.ToString(), first.CorrelationId);

            // Both statuses share the correlation id and route suffix, so the first received
            // object is excluded by reference.
            var second = path.Cloud.WaitFor(r => r.CorrelationId == first.CorrelationId && r.Route.EndsWith("CommandStatus") && !ReferenceEquals(r, first), WholePath.Timeout);
            Assert.Contains("SuccessCommandStatus", second.Body);
            // Exactly one OrderCreated upload and one Front delivery show that the repeat only
            // answered success.
            Assert.Single(path.Cloud.Received, r => r.Route == "Orders/OrderCreated" && r.CorrelationId == first.CorrelationId);
            Assert.Single(path.Front.Operations.GetOrders(true, true).OfType<IDeliveryOrder>(), o => o.DeliveryId == (Guid)request["DeliveryId"]);
        }

        [Fact]
        public void CreateOrder_SameDeliveryInANewCommand_IsRefused()
        {
            var request = NewRequest();
            Create(request);

            // The same body again, so the DeliveryId is already taken by the first order.
            var status = Create(request);

            Assert.Contains("ErrorCommandStatus", status.Body);
            var error = Uploaded("Orders/SetOrderError", o => (string)o["Id"] == (string)request["Id"]);
            // The error upload carries the OrderDuplicateId code and the same correlation id as
            // the error status.
            Assert.Equal(((int)ErrorCode.OrderDuplicateId, status.CorrelationId), ((int)JObject.Parse(error.Body)["Code"], error.CorrelationId));
            Assert.Single(path.Front.Operations.GetOrders(true, true).OfType<IDeliveryOrder>(), o => o.DeliveryId == (Guid)request["DeliveryId"]);
        }

        [Theory]
        [InlineData("Items", "[]", ErrorCode.OrderItemsNotExists)]
        [InlineData("CompleteBefore", "'2020-01-01T12:00:00'", ErrorCode.TooSmallDeliveryDate)]
        [InlineData("DeliveryPoint.Address", "null", ErrorCode.DeliveryPointNotSpecified)]
        [InlineData("Payments[0].Sum", "0", ErrorCode.PaymentSumShouldBePositive)]
        [InlineData("Payments[0]", "{Type:'CardPayment',PaymentTypeId:'61000000-0000-0000-0000-000000000002',Sum:1500}", ErrorCode.PaymentTypeCanNotBeUsedAsExternal)]
        [InlineData("Items[1].PositionId", "'" + IdPrefix + "0000000000a1'", ErrorCode.NonUnqiueOrderItemPosition)]
        [InlineData("Items[0].Modifiers[1].ProductId", "'53000000-0000-0000-0000-000000000011'", ErrorCode.ModifierDuplicated)]
        [InlineData("Combos[0].Amount", "2", ErrorCode.InvalidComboItemsAmount)]
        [InlineData("Items[1].ProductId", "'53000000-0000-0000-0000-0000000000ff'", ErrorCode.ProductNotFound)]
        public void CreateOrder_ARejectedRequest_GivesTheOrderErrorAndCreatesNothing(string field, string value, ErrorCode code)
        {
            // Each row makes one change through NewRequest's replace-or-add rule; "Payments[0]"
            // swaps the whole payment object, and "DeliveryPoint.Address" becomes JSON null.
            var request = NewRequest(field, value);

            var status = Create(request);

            Assert.Contains("ErrorCommandStatus", status.Body);
            var error = Uploaded("Orders/SetOrderError", o => (string)o["Id"] == (string)request["Id"]);
            Assert.Equal(((int)code, status.CorrelationId), ((int)JObject.Parse(error.Body)["Code"], error.CorrelationId));
            // No delivery exists afterwards, so a refused request leaves nothing on the Front.
            Assert.Null(Delivery(request));
        }

        [Theory]
        [InlineData("{Id:'81000000-0000-0000-0000-000000000002'}", false, "Garden street")]
        [InlineData("{ClassifierId:'main-street'}", false, "Main street")]
        [InlineData("{City:'Testgrad',Name:'garden street'}", false, "Garden street")]
        [InlineData("{City:'Testgrad',Name:'Harbour street'}", true, "Harbour street")]
        [InlineData("{City:'Testgrad',Name:'Nowhere lane'}", false, "")]
        public void CreateOrder_FindsTheStreetOrCreatesItWhenAsked(string street, bool autoCreateStreet, string frontStreet)
        {
            // The flag goes in as a JSON boolean literal; it is added as a top-level property if
            // the stub lacks it.
            var request = NewRequest("DeliveryPoint.Address.Street", street, "AutoCreateStreet", autoCreateStreet ? "true" : "false");

            Assert.Contains("SuccessCommandStatus", Create(request).Body);

            var address = Delivery(request).Address;
            Assert.Equal(frontStreet, address.Street.Name);
            // When no street is found or created, the street name is empty and the address as
            // given (city, street, house) is appended to AdditionalInfo on a new line.
            Assert.Equal(frontStreet == "" ? "Near the park" + Environment.NewLine + "Testgrad, Nowhere lane, 5" : "Near the park", address.AdditionalInfo);
        }

        [Fact]
        public void CreateOrder_FindsTheCustomerByPhoneAndName()
        {
            // A random nine-digit tail gives each run its own phone, so customers left by earlier
            // tests on the shared host don't match; the quotes make it a JSON string.
            var phone = "'+7" + new Random().Next(100000000, 999999999) + "'";
            var first = NewRequest("Phone", phone, "Customer.Phone", phone);
            var again = NewRequest("Phone", phone, "Customer.Phone", phone, "Customer.Name", "'olga'");
            var other = NewRequest("Phone", phone, "Customer.Phone", phone, "Customer.Name", "'Irina'");

            Create(first);
            Create(again);
            Create(other);

            // The second request differs only in the letter case of the name and still gets the
            // same client.
            Assert.Equal(Delivery(first).Client.Id, Delivery(again).Client.Id);
            Assert.NotEqual(Delivery(first).Client.Id, Delivery(other).Client.Id);
        }

        [Fact]
        public void FrontChangeOfADelivery_IsAnnouncedAndUploaded()
        {
            // A DeliveryByClient order with no OrderTypeId and no DeliveryPoint.
            var request = NewRequest("OrderTypeId", "null", "OrderServiceType", "'DeliveryByClient'", "DeliveryPoint", "null");
            Create(request);
            // The count taken here limits the notification check to messages that arrived after
            // the change.
            var before = path.Cloud.Received.Count;

            path.Front.Operations.ChangeDeliveryComment("Leave at the door", path.Front.Operations.GetDeliveryOrderById((Guid)request["Id"]), path.Front.Operations.GetDefaultCredentials());

            var update = Uploaded("Orders/SaveOrderUpdates", o => o["Orders"].Any(d => (string)d["Id"] == (string)request["Id"] && (string)d["Comment"] == "Leave at the door"));
            // The last entry for this order in that message is the one checked.
            var uploaded = JObject.Parse(update.Body)["Orders"].Last(d => (string)d["Id"] == (string)request["Id"]);
            Assert.Equal(2, (int)uploaded["OrderType"]["OrderServiceType"]); // DeliveryByClient
            Assert.Contains(path.Cloud.Received.Skip(before), r => r.Route == "Sync/NotifyEntityChanged" && (int)JObject.Parse(r.Body)["ChangedEntity"] == 0);
        }

        [Fact]
        public void FrontDeletionOfADelivery_IsUploaded()
        {
            var request = NewRequest();
            Create(request);

            path.Front.Operations.DeleteOrder(path.Front.Operations.GetDeliveryOrderById((Guid)request["Id"]), path.Front.Operations.GetDefaultCredentials());

            // Waiting for the SetOrderDeleted upload is the only check here.
            Uploaded("Orders/SetOrderDeleted", o => (string)o["Id"] == (string)request["Id"]);
        }
    }
}
