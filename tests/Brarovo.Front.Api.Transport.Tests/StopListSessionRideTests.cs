/*
 * Drives stop-list, personal-session, ride and kitchen-order traffic through the transport plug-in
 * in both directions. Commands published from the stub cloud must change the front's state, and
 * front-side changes must be uploaded. Most steps reset a UTC `since` mark and then call Upload,
 * which waits for a received message at or after that mark with the expected route and body
 * fragments, so an earlier upload cannot satisfy a later wait. Some tests stop the broker or
 * change the cloud's options and restore them in finally, because every test shares one front,
 * cloud and broker.
 */
using System;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Localization.Resources;
using Cloud;
using Xunit;

namespace Brarovo.Front.Api.Transport.Tests
{
    [Collection(WholePathCollection.Name)]
    public sealed class StopListSessionRideTests
    {
        /// <summary>
        /// Ids referenced both in command JSON and in front lookups; the tests expect the front to
        /// find the entities that bear them.
        /// </summary>
        private const string Pepperoni = "53000000-0000-0000-0000-000000000002", Large = "51000000-0000-0000-0000-000000000002", Cola = "53000000-0000-0000-0000-000000000003";
        private const string Anna = "40000000-0000-0000-0000-000000000002", Ivan = "40000000-0000-0000-0000-000000000003", CourierRole = "30000000-0000-0000-0000-000000000003";
        private readonly WholePath path;

        public StopListSessionRideTests(WholePath path) => this.path = path;

        private IOperationService Front => path.Front.Operations;


        /// <summary>
        /// Matches only by route and substrings of the body, so each fragment must be distinctive
        /// enough to pick out one upload.
        /// </summary>
        private Received Upload(DateTime since, string route, params string[] parts) =>
            path.Cloud.WaitFor(r => r.Time >= since && r.Route == route && parts.All(r.Body.Contains), WholePath.Timeout);

        /// <summary>
        /// Builds the stop-list dictionary key; a null size id gives the size-less entry that is
        /// used for Cola.
        /// </summary>
        private ProductAndSize Product(string productId, string sizeId = null) =>
            new ProductAndSize(Front.TryGetProductById(new Guid(productId)), sizeId == null ? null : Front.TryGetProductSizeById(new Guid(sizeId)));

        [Fact]
        public void StopListCommandsChangeTheFrontsStopListWithJournalEventsAndEachChangeIsUploaded()
        {
            var since = DateTime.UtcNow;
            var journal = path.Front.JournalEvents.Count;
            WholePath.Succeeded(path.Command("Products/AddProductsToStopList", "{\"ApiLoginName\":\"Website\",\"Items\":[" +
                                   $"{{\"ProductId\":\"{Pepperoni}\",\"SizeId\":\"{Large}\",\"Balance\":0}},{{\"ProductId\":\"{Cola}\",\"Balance\":4}}]}}"));

            var stopList = Front.GetStopListProductsRemainingAmounts();
            Assert.Equal(0m, stopList[Product(Pepperoni, Large)].amount);
            Assert.Equal(4m, stopList[Product(Cola)].amount);
            // Only journal events added by this command are compared, one per item in command
            // order, taken from their dish attribute.
            Assert.Equal(new[] { "Pepperoni", "Cola 0.5" }, path.Front.JournalEvents.Skip(journal).Select(e => e.Attributes["dish"]));
            Upload(since, "Products/UpdateStopLists", "\"IsFull\":false", Pepperoni, "\"RemainingAmount\":0.0");
            Upload(since, "Products/UpdateStopLists", "\"IsFull\":false", Cola, "\"RemainingAmount\":4.0");

            since = DateTime.UtcNow;
            WholePath.Succeeded(path.Command("Products/RemoveProductsFromStopList", $"{{\"ApiLoginName\":\"Website\",\"Items\":[{{\"ProductId\":\"{Pepperoni}\",\"SizeId\":\"{Large}\"}},{{\"ProductId\":\"{Cola}\"}}]}}"));
            Assert.False(Front.GetStopListProductsRemainingAmounts().ContainsKey(Product(Pepperoni, Large)));
            // Removal is checked upstream only through Cola, whose upload marks it excluded.
            Upload(since, "Products/UpdateStopLists", Cola, "\"IsExcluded\":true");

            since = DateTime.UtcNow;
            // Puts Cola back on the stop list at 2, so the clear below has an entry to remove and
            // upload.
            Front.SetStopListProductRemainingAmount(Product(Cola).Product, null, 2m, Front.GetDefaultCredentials());
            Upload(since, "Products/UpdateStopLists", Cola, "\"RemainingAmount\":2.0");
            since = DateTime.UtcNow;
            WholePath.Succeeded(path.Command("Products/ClearStopList", "{\"ApiLoginName\":\"Website\"}"));
            Assert.Empty(Front.GetStopListProductsRemainingAmounts());
            Assert.Contains(path.Front.JournalEvents, e => e.Text == "Stop-list clear by ApiLogin: Website");
            Upload(since, "Products/UpdateStopLists", Cola, "\"IsExcluded\":true");
        }

        [Fact]
        public void AFullStopListUploadDropsTheStopListChangesStillWaitingToBeSent()
        {
            // Ivan's sessions are opened and closed below while the broker is down, so his session
            // messages are queued alongside the stop-list changes.
            var (credentials, cola, ivan) = (Front.GetDefaultCredentials(), Product(Cola).Product, Front.GetUserById(new Guid(Ivan)));
            var since = DateTime.UtcNow;
            WholePath.Rabbit("stop_app");
            try
            {
                // Three amounts set 1.2 seconds apart give three separate stop-list changes; only
                // the last one, 13, must survive.
                foreach (var amount in new[] { 11m, 12m, 13m })
                {
                    Front.SetStopListProductRemainingAmount(cola, null, amount, credentials);
                    Thread.Sleep(1200);
                }
                for (var i = 0; i < 4; i++)
                {
                    Front.OpenPersonalSession(credentials, null, ivan);
                    Front.ClosePersonalSession(credentials, ivan);
                }
                // Baseline count of squash log lines, so the later wait needs a new squash rather
                // than an older one.
                var squashed = path.LogText().Split('\n').Count(l => l.Contains("Squashing messages:"));
                // Exchange is disabled only until the front logs it, then enabled again in finally
                // so other tests see it on.
                path.Cloud.Options.ExchangeDisabled = true;
                try
                {
                    WholePath.Until(() => path.LogText().Contains("Exchange with the cloud is disabled"), done => done);
                }
                finally
                {
                    path.Cloud.Options.ExchangeDisabled = false;
                }
                WholePath.Until(() => path.LogText().Split('\n').Count(l => l.Contains("Squashing messages:")) > squashed, done => done);
            }
            finally
            {
                WholePath.Rabbit("start_app");
            }

            // Once the broker is back, the upload carrying 13.0 must be a full stop list, and no
            // upload carrying the superseded 11.0 may be seen after `since`.
            var full = path.Cloud.WaitFor(r => r.Time >= since && r.Route == "Products/UpdateStopLists" && r.Body.Contains("\"RemainingAmount\":13.0"), TimeSpan.FromSeconds(90));
            Assert.Contains("\"IsFull\":true", full.Body);
            Assert.DoesNotContain(path.Cloud.Received, r => r.Time >= since && r.Route == "Products/UpdateStopLists" && r.Body.Contains("\"RemainingAmount\":11.0"));
        }

        [Theory]
        [InlineData("Products/AddProductsToStopList", "{\"Items\":[{\"ProductId\":\"53000000-0000-0000-0000-0000000000ff\",\"Balance\":0}]}", "Not found product with id 53000000-0000-0000-0000-0000000000ff")]
        [InlineData("Products/RemoveProductsFromStopList", "{\"Items\":[{\"ProductId\":\"" + Cola + "\",\"SizeId\":\"51000000-0000-0000-0000-0000000000ff\"}]}", "Not found size with id 51000000-0000-0000-0000-0000000000ff")]
        [InlineData("Products/AddProductsToStopList", "{\"ApiLoginName\":\"Website\"}", "ArgumentNullException")]
        public void StopListCommandsWithUnknownProductsOrNoItemsFailAndLeaveTheStopListAlone(string route, string json, string error)
        {
            // Cola is set to 3 first, so the final assertion shows that the failing command left
            // the stop list untouched.
            Front.SetStopListProductRemainingAmount(Product(Cola).Product, null, 3m, Front.GetDefaultCredentials());

            // Cases: an unknown product id, an unknown size id, and a body with no Items, which
            // fails with ArgumentNullException.
            var status = path.Command(route, json);

            Assert.Contains("ErrorCommandStatus", status.Body);
            Assert.Contains(error, status.Body);
            Assert.Equal(3m, Front.GetStopListProductsRemainingAmounts()[Product(Cola)].amount);
        }

        [Fact]
        public void PersonalSessionCommandsOpenAndCloseTheSessionAndEachChangeIsUploadedWithItsRole()
        {
            var anna = Front.GetUserById(new Guid(Anna));
            // Closing Anna's session first makes the open below a real change that has to be
            // uploaded.
            Front.ClosePersonalSession(Front.GetDefaultCredentials(), anna);
            var since = DateTime.UtcNow;

            WholePath.Succeeded(path.Command("Employees/OpenPersonalSession", $"{{\"EmployeeId\":\"{Anna}\",\"RoleId\":\"{CourierRole}\"}}"));
            Assert.True(anna.IsSessionOpen);
            Assert.Equal(new Guid(CourierRole), Front.GetStrictAccordanceToScheduleUserRole(anna).Id);
            Upload(since, "Employees/UpdateEmployeeSession", Anna, "\"IsCurrentlyInSession\":true", $"\"RoleId\":\"{CourierRole}\"");

            since = DateTime.UtcNow;
            WholePath.Succeeded(path.Command("Employees/ClosePersonalSession", $"{{\"EmployeeId\":\"{Anna}\"}}"));
            Assert.False(anna.IsSessionOpen);
            // The closing upload still carries the courier role that was given on open.
            Upload(since, "Employees/UpdateEmployeeSession", Anna, "\"IsCurrentlyInSession\":false", $"\"RoleId\":\"{CourierRole}\"");
        }

        [Theory]
        [InlineData("Employees/OpenPersonalSession", "{\"EmployeeId\":\"40000000-0000-0000-0000-0000000000ff\"}", "IUser with id 40000000-0000-0000-0000-0000000000ff not found")]
        [InlineData("Employees/OpenPersonalSession", "{\"EmployeeId\":\"" + Ivan + "\",\"RoleId\":\"30000000-0000-0000-0000-000000000002\"}", "User Ivan Courier has no role Manager")]
        [InlineData("Employees/ClosePersonalSession", "{\"EmployeeId\":\"40000000-0000-0000-0000-0000000000ff\"}", "IUser with id 40000000-0000-0000-0000-0000000000ff not found")]
        public void PersonalSessionCommandsForAnUnknownEmployeeOrAForeignRoleFail(string route, string json, string error)
        {
            var status = path.Command(route, json);

            Assert.Contains("ErrorCommandStatus", status.Body);
            Assert.Contains(error, status.Body);
        }

        [Fact]
        public void OnlyCouriersSessionChangesAreUploaded()
        {
            var credentials = Front.GetDefaultCredentials();
            var operatorUser = Front.GetUser(credentials);
            var ivan = Front.GetUserById(new Guid(Ivan));
            // Both users start closed, so the opens below are changes; they are closed again at
            // the end for later tests.
            Front.ClosePersonalSession(credentials, operatorUser);
            Front.ClosePersonalSession(credentials, ivan);
            var since = DateTime.UtcNow;

            Front.OpenPersonalSession(credentials, null, operatorUser);
            Front.OpenPersonalSession(credentials, null, ivan);

            Upload(since, "Employees/UpdateEmployeeSession", Ivan, "\"IsCurrentlyInSession\":true");
            // An upload is made for Ivan but none for the operator user, which is what the test
            // name states about couriers.
            Assert.DoesNotContain(path.Cloud.Received, r => r.Time >= since && r.Route == "Employees/UpdateEmployeeSession" && r.Body.Contains(operatorUser.Id.ToString()));
            Front.ClosePersonalSession(credentials, operatorUser);
            Front.ClosePersonalSession(credentials, ivan);
        }

        /// <summary>
        /// Creates and submits a delivery order with the default credentials, then reads it back by
        /// id, so callers get the stored order.
        /// </summary>
        private IDeliveryOrder NewDelivery()
        {
            var session = Front.CreateEditSession();
            var id = Guid.NewGuid();
            session.CreateDeliveryOrder(id, Guid.NewGuid(), null, DateTime.Now, "+70000000200", null, DateTime.Now.AddHours(1),
                Front.TryGetOrderTypeById(new Guid("60000000-0000-0000-0000-000000000001")), null, null, null, null, true, false, null);
            Front.SubmitChanges(session, Front.GetDefaultCredentials());
            return Front.GetDeliveryOrderById(id);
        }

        [Fact]
        public void UpdateRidesChangesTheFrontsRidesAndTheChangedRidesAreSentAgain()
        {
            var (first, second) = (NewDelivery(), NewDelivery());
            var since = DateTime.UtcNow;
            // Creating each ride uploads it with its id and its delivery's id.
            var (one, two) = (path.Front.CreateRide(first.Id, "fast-couriers"), path.Front.CreateRide(second.Id, "fast-couriers"));
            Upload(since, "Rides/SaveRides", one.Id.ToString(), first.DeliveryId.ToString());
            Upload(since, "Rides/SaveRides", two.Id.ToString(), second.DeliveryId.ToString());

            since = DateTime.UtcNow;
            WholePath.Succeeded(path.Command("Rides/UpdateRides", "{\"Changes\":[" +
                $"{{\"Id\":\"{one.Id}\",\"ExternalId\":\"ext-1\",\"Status\":\"AssignedToExternalCourier\",\"DriverInfo\":{{\"Name\":\"Petr\",\"Phone\":\"+79990000001 (call)\",\"CarModel\":\"Kia\",\"CarNumber\":\"A123BC\"}}}}," +
                $"{{\"Id\":\"{two.Id}\",\"Status\":\"CancelledByService\",\"StatusDetails\":\"HTTP_ERROR\"}}]}}"));

            var changedOne = Front.TryGetRideByDeliveryOrderId(first.Id);
            Assert.Equal((RideStatus.AssignedToExternalCourier, "ext-1"), (changedOne.Status, changedOne.ExternalId));
            // The bracketed suffix is cut from the phone, and model and number are joined with a
            // space: "Kia" and "A123BC" give "Kia A123BC".
            Assert.Equal(("Petr", "+79990000001", "Kia A123BC"), path.Front.RideCourier(one.Id).Value);
            var changedTwo = Front.TryGetRideByDeliveryOrderId(second.Id);
            // A CancelledByService status with HTTP_ERROR becomes ClosedAutomatically with the
            // localized error text as its details.
            Assert.Equal((RideStatus.ClosedAutomatically, TransportLocalResources.RideErrorHttpError), (changedTwo.Status, changedTwo.StatusDetails));
            // The trailing comma pins the exact revision, so revision 1 cannot match a body that
            // holds 12.
            Upload(since, "Rides/SaveRides", one.Id.ToString(), $"\"Revision\":{changedOne.Revision},");
            Upload(since, "Rides/SaveRides", two.Id.ToString(), $"\"Revision\":{changedTwo.Revision},");

            since = DateTime.UtcNow;
            path.Front.RemoveRide(second.Id);
            // Removing a ride uploads it again with IsDeleted set.
            Upload(since, "Rides/SaveRides", two.Id.ToString(), "\"IsDeleted\":true");
        }

        [Theory]
        [InlineData("{\"Status\":\"ClosedManually\"}", "SuccessCommandStatus")]
        [InlineData("{\"ExternalId\":\"ext-404\"}", "Ride with id c1000000-0000-0000-0000-0000000000ff not found")]
        public void AnUnknownRideFailsTheCommandOnlyWhenItsExternalIdIsToBeSet(string change, string status)
        {
            // Replace puts the unknown Id into the change's opening brace:
            // {"Status":"ClosedManually"} becomes {"Id":"c1000000-…ff","Status":"ClosedManually"}.
            var result = path.Command("Rides/UpdateRides", "{\"Changes\":[" + change.Replace("{", "{\"Id\":\"c1000000-0000-0000-0000-0000000000ff\",") + "]}");

            Assert.Contains(status, result.Body);
        }

        [Fact]
        public void ACourierHeadingToTheRestaurantMarksTheRidesDeliveriesDelivered()
        {
            var delivery = NewDelivery();
            var ride = path.Front.CreateRide(delivery.Id, "fast-couriers");

            // The change lists the delivery in OrderIds; this status marks it delivered and sets
            // its actual delivery time.
            WholePath.Succeeded(path.Command("Rides/UpdateRides", $"{{\"Changes\":[{{\"Id\":\"{ride.Id}\",\"Status\":\"CourierHeadingToRestaurant\",\"OrderIds\":[\"{delivery.Id}\"]}}]}}"));

            Assert.Equal(DeliveryStatus.Delivered, Front.GetDeliveryOrderById(delivery.Id).DeliveryStatus);
            Assert.NotNull(Front.GetDeliveryOrderById(delivery.Id).ActualDeliverTime);
        }

        /// <summary>
        /// Builds a table order with one each of the products numbered 101 and 201, submits it, and
        /// prints its cooking items, which yields a kitchen order. Single throws if either number
        /// is missing or repeated.
        /// </summary>
        private IOrder PrintedTableOrder()
        {
            var session = Front.CreateEditSession();
            var stub = session.CreateOrder(new[] { Front.GetTableById(new Guid("71000000-0000-0000-0000-000000000003")) }, null, false, null);
            var guest = session.AddOrderGuest(null, stub);
            foreach (var number in new[] { "101", "201" })
                session.AddOrderProductItem(Guid.NewGuid(), 1m, path.Front.Restaurant.Products.Single(p => p.Number == number), stub, guest, null, OrderItemCourse.First, null);
            var order = Front.SubmitChanges(session, Front.GetDefaultCredentials()).Get(stub);
            Front.PrintOrderItems(order, order.Items.OfType<IOrderCookingItem>(), Front.GetDefaultCredentials());
            return order;
        }

        [Fact]
        public void PrintedItemsMakeAKitchenOrderThatIsUploadedAndDeletingTheOrderDeletesIt()
        {
            var since = DateTime.UtcNow;
            var order = PrintedTableOrder();

            var kitchenOrder = path.Front.KitchenOrders.Single(k => k.BaseOrderId == order.Id);
            // Kitchen order items map one to one, in order, onto the base order's items.
            Assert.Equal(order.Items.Select(i => i.Id), kitchenOrder.Items.Select(i => i.BaseOrderItemId));
            Upload(since, "Orders/SaveKitchenOrder", kitchenOrder.Id.ToString(), order.Items[0].Id.ToString(), order.Items[1].Id.ToString());

            since = DateTime.UtcNow;
            path.Front.CookKitchenOrder(order.Id);
            Upload(since, "Orders/SaveKitchenOrder", kitchenOrder.Id.ToString(), "\"IsCookingStarted\":true");

            since = DateTime.UtcNow;
            Front.DeleteOrder(order, Front.GetDefaultCredentials());
            // Deleting the base order uploads a deletion for the kitchen order's id.
            Upload(since, "Orders/SetKitchenOrderDeleted", kitchenOrder.Id.ToString());
        }

        [Fact]
        public void KitchenOrdersAreUploadedOnlyWhileTheHandshakeSubscribesToThem()
        {
            var subscriptions = path.Cloud.Options.EventSubscriptions;
            // Drops the KitchenOrder subscription from the handshake options and waits for the
            // front to log that it has unsubscribed.
            path.Cloud.Options.EventSubscriptions = subscriptions.Where(s => s.EventEntityType != global::iikoTransport.TransportService.Contracts.SyncSystem.FrontSyncEntityType.KitchenOrder).ToArray();
            IOrder order;
            try
            {
                WholePath.Until(() => path.LogText().Contains("OptionalNotifiers: unsubscribe from KitchenOrder."), done => done);
                var since = DateTime.UtcNow;
                order = PrintedTableOrder();
                // A seven-second window in which no kitchen-order upload may appear.
                Thread.Sleep(7000);
                Assert.DoesNotContain(path.Cloud.Received, r => r.Time >= since && r.Route == "Orders/SaveKitchenOrder");
            }
            finally
            {
                // Restored in finally; `order` is used after this block only if the try completed,
                // so it is always assigned there.
                path.Cloud.Options.EventSubscriptions = subscriptions;
            }

            var subscribed = path.LogText().Split('\n').Count(l => l.Contains("OptionalNotifiers: subscribe to KitchenOrder."));
            // Waits for a new subscribe line beyond the baseline, so that cooking afterwards
            // happens under the renewed subscription.
            WholePath.Until(() => path.LogText().Split('\n').Count(l => l.Contains("OptionalNotifiers: subscribe to KitchenOrder.")) > subscribed, done => done);
            var cooked = DateTime.UtcNow;
            path.Front.CookKitchenOrder(order.Id);
            Upload(cooked, "Orders/SaveKitchenOrder", path.Front.KitchenOrders.Single(k => k.BaseOrderId == order.Id).Id.ToString());
        }

        [Fact]
        public void ReportsTheTerminalGroupAliveAtTheHandshakesIntervalWithoutKeepingTheReports()
        {
            // A one-second interval is expected to reach the front, which logs the change from
            // 00:01:00; finally sets it back to 60 seconds.
            path.Cloud.Options.ReportAliveInterval = TimeSpan.FromSeconds(1);
            try
            {
                WholePath.Until(() => path.LogText().Contains("change ReportAlive frequency from 00:01:00 to 00:00:01"), done => done);
                var since = DateTime.UtcNow;
                var first = Upload(since, "Dictionaries/ReportTerminalGroupAlive", path.Front.Restaurant.TerminalGroup.Id.ToString());
                var second = path.Cloud.WaitFor(r => r.Time > first.Time && r.Route == first.Route, WholePath.Timeout);
                // Two consecutive reports must be 0.5 to 5 seconds apart, which is consistent with
                // the one-second interval.
                Assert.InRange((second.Time - first.Time).TotalSeconds, 0.5, 5);
                // Alive reports are sent directly and never scheduled into the stored message
                // queue.
                Assert.DoesNotContain(path.LogText().Split('\n'), l => l.Contains("Schedule new message") && l.Contains("Route: Dictionaries/ReportTerminalGroupAlive"));
            }
            finally
            {
                path.Cloud.Options.ReportAliveInterval = TimeSpan.FromSeconds(60);
            }
        }
    }
}
