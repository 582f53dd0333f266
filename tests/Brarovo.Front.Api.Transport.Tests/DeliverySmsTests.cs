/*
 * Tests the delivery SMS plug-in through the shared host. Each test creates orders from
 * sms-order-1.json through Orders/CreateOrder and moves them through Front operations (confirm,
 * deliver, comment changes) or the cloud's CloseOrder. It then reads the texts the plug-in
 * publishes on Orders/SendSms. Create gives every order its own random phone, and Sms and
 * WaitForSms select messages by that phone, so messages from other orders and tests are not
 * counted. Tests that change the SMS templates restore them in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Transport.DeliverySms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.Transport.Tests
{
    // The notifier reads a delivery when it handles its change and FrontHost's deliveries are live objects: a test lets the notifier
    // handle one status (its SMS or its error seen) before the next.
    // The SMS templates of FrontHost's restaurant.json: ChangeToNewStatus and ChangeToDeliveredStatus.
    [Collection(WholePathCollection.Name)]
    public sealed class DeliverySmsTests
    {
        /// <summary>
        /// Replaced in the stub text by a fresh 24-character Guid fragment of the same length,
        /// giving each created order new ids.
        /// </summary>
        private const string IdPrefix = "e1400000-0000-0000-0000-";
        private readonly WholePath path;

        public DeliverySmsTests(WholePath path) => this.path = path;

        // stubs/Cloud/requests/sms-order-1.json with ids and a phone of its own; created through the cloud's Orders/CreateOrder.
        private IDeliveryOrder Create(bool receivesNotifications = true, Guid? deliveryId = null, string discountCard = null)
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "Cloud", "requests", "sms-order-1.json")))
                directory = directory.Parent;
            // The phone is swapped before the ids so each order's SMS can be told apart by phone
            // alone.
            var text = File.ReadAllText(Path.Combine(directory.FullName, "stubs", "Cloud", "requests", "sms-order-1.json"))
                .Replace("+70000001401", "+7" + new Random().Next(100000000, 999999999))
                .Replace(IdPrefix, Guid.NewGuid().ToString().Substring(0, IdPrefix.Length));
            var request = JObject.Parse(text);
            request["Customer"]["ShouldReceiveOrderStatusNotifications"] = receivesNotifications;
            // A given id overrides the rewritten DeliveryId, so a test can store notification
            // state for an order before it exists.
            if (deliveryId != null)
                request["DeliveryId"] = deliveryId;
            if (discountCard != null)
                request["DiscountsInfo"] = new JObject { ["Card"] = new JObject { ["Track"] = discountCard } };
            Assert.Contains("SuccessCommandStatus", path.Command("Orders/CreateOrder", request.ToString()).Body);
            // Returns the Front's live delivery object, whose Number and Phone the checks read
            // later.
            return path.Front.Operations.GetDeliveryOrderById((Guid)request["Id"]);
        }

        private void Confirm(IDeliveryOrder delivery) =>
            path.Front.Operations.ChangeDeliveryConfirmTime(DateTime.Now, delivery, path.Front.Operations.GetDefaultCredentials());

        private void Deliver(IDeliveryOrder delivery)
        {
            // The edit session collects the change, and SubmitChanges applies it under the default
            // credentials.
            var session = path.Front.Operations.CreateEditSession();
            session.SetDeliveryDelivered(delivery);
            path.Front.Operations.SubmitChanges(session, path.Front.Operations.GetDefaultCredentials());
        }

        /// <summary>
        /// A snapshot of what has arrived so far, in arrival order, with no waiting.
        /// </summary>
        private string[] Sms(IDeliveryOrder delivery) => path.Cloud.Received.Where(r => r.Route == "Orders/SendSms")
            .Select(r => JObject.Parse(r.Body)).Where(b => (string)b["Phone"] == delivery.Phone).Select(b => (string)b["Text"]).ToArray();

        /// <summary>
        /// Waits until an SMS to this delivery's phone starts with the given text, then returns its
        /// full text.
        /// </summary>
        private string WaitForSms(IDeliveryOrder delivery, string start) => (string)JObject.Parse(path.Cloud.WaitFor(r => r.Route == "Orders/SendSms" &&
            (string)JObject.Parse(r.Body)["Phone"] == delivery.Phone && ((string)JObject.Parse(r.Body)["Text"]).StartsWith(start), WholePath.Timeout).Body)["Text"];

        [Fact]
        public void SendsTheTemplatedSmsOnceForEachEventOfTheDelivery()
        {
            var delivery = Create();

            Confirm(delivery);
            Assert.StartsWith($"Olga, your order #{delivery.Number} is accepted: RUB700.00, cash to the courier. Expected by ", WaitForSms(delivery, "Olga"));
            Deliver(delivery);
            Assert.Equal($"Order #{delivery.Number} was delivered to Testgrad, Main street 5, apt. 12 by our courier. Thank you!",
                WaitForSms(delivery, "Order"));
            path.Front.Operations.ChangeDeliveryComment("Changed after delivery", delivery, path.Front.Operations.GetDefaultCredentials());
            // The pause gives the notifier time to handle the comment change; the count of two
            // then shows that a change after delivery sends nothing.
            Thread.Sleep(2000);

            Assert.Equal(2, Sms(delivery).Length);
        }

        // The plug-in keeps what it notified in <data>/NotificationStateStore.sdf: a run before this one notified the confirmation.
        [Fact]
        public void DoesNotNotifyAgainAnEventNotifiedBeforeARestart()
        {
            var deliveryId = Guid.NewGuid();
            // StateStorage is not public, so it is created and called through reflection on the
            // store file in the host's data directory. This records ConfirmedOnServer for the id
            // before the delivery is created.
            var storageType = typeof(DeliverySmsNotifier).Assembly.GetType("Brarovo.Front.Api.Transport.DeliverySms.StateStorage", true);
            using (var storage = (IDisposable)Activator.CreateInstance(storageType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                       new object[] { Path.Combine(path.DataDirectory, "NotificationStateStore.sdf") }, null))
                storageType.GetMethod("SaveOrUpdate").Invoke(storage, new object[] { deliveryId, DeliverySmsSendingEventType.ConfirmedOnServer, 700m, 700m });
            var delivery = Create(deliveryId: deliveryId);
            // A second order whose confirmation SMS shows that confirmations have been handled,
            // since the SMS that must not arrive cannot be waited for.
            var probe = Create();

            Confirm(delivery);
            Confirm(probe);
            WaitForSms(probe, "Olga");
            Deliver(delivery);

            WaitForSms(delivery, "Order");
            // Only the delivered SMS exists for the stored order.
            Assert.Single(Sms(delivery));
        }

        [Fact]
        public void SendsNothingToACustomerWhoRefusesNotifications()
        {
            var refusing = Create(receivesNotifications: false);
            var receiving = Create();

            // The refusing order's events are made first, and its SMS are read only after the
            // later order's confirmation SMS has arrived.
            Confirm(refusing);
            Deliver(refusing);
            Confirm(receiving);

            WaitForSms(receiving, "Olga");
            Assert.Empty(Sms(refusing));
        }

        // Card 1001 takes 10% off the 700 that the customer pays in cash: 70 change. Orders/CloseOrder closes the delivered delivery.
        [Fact]
        public void SendsTheChangeOfTheDiscountedSumAndTheClosedStatusTemplate()
        {
            string template = null;
            // The right-hand tuple is evaluated first, so template receives the current new-status
            // template before it is overwritten.
            path.Front.ChangeDeliverySettings(s => (template, s.SmsNotificationTemplates.ChangeToNewStatus, s.SmsNotificationTemplates.ChangeToClosedStatus) =
                (s.SmsNotificationTemplates.ChangeToNewStatus, "Change @SmsTemplatesHelper.MoneyToString(Model.Order.ChangeSum)", "Closed #@Model.Number"));
            try
            {
                var delivery = Create(discountCard: "1001");

                Confirm(delivery);
                Assert.Equal("Change RUB70.00", WaitForSms(delivery, "Change"));
                Deliver(delivery);
                WaitForSms(delivery, "Order");
                // Succeeded checks the CloseOrder command status.
                WholePath.Succeeded(path.Command("Orders/CloseOrder", $"{{\"OrderId\":\"{delivery.Id}\"}}"));
                Assert.Equal($"Closed #{delivery.Number}", WaitForSms(delivery, "Closed"));
            }
            finally
            {
                // Restores the saved new-status template and clears the closed-status template.
                path.Front.ChangeDeliverySettings(s => (s.SmsNotificationTemplates.ChangeToNewStatus, s.SmsNotificationTemplates.ChangeToClosedStatus) = (template, null));
            }
        }

        [Fact]
        public void ReportsATemplateWithAMistakeAndSendsNothingForIt()
        {
            string template = null;
            // The template uses Numbr, which the model type does not define.
            path.Front.ChangeDeliverySettings(s => (template, s.SmsNotificationTemplates.ChangeToNewStatus) = (s.SmsNotificationTemplates.ChangeToNewStatus, "Order #@Model.Numbr"));
            try
            {
                // The compile error is already in the log right after the settings change, before
                // any order exists.
                Assert.Contains("'Delivery' does not contain a definition for 'Numbr'", path.LogText());
                var delivery = Create();

                Confirm(delivery);
                // Until polls the log until the failed confirmation message is written, so
                // delivering waits for that handling to finish.
                WholePath.Until(path.LogText, log => log.Contains("Can't generate message by model System.InvalidOperationException: No template exists"));
                Deliver(delivery);

                WaitForSms(delivery, "Order");
                // Only the delivered-status SMS was sent; the broken confirmation template
                // produced nothing.
                Assert.Single(Sms(delivery));
            }
            finally
            {
                path.Front.ChangeDeliverySettings(s => s.SmsNotificationTemplates.ChangeToNewStatus = template);
            }
        }
    }
}
