/*
 * Tests the cloud's Orders/FullOrderUpdate and Orders/MobileSyncOrders commands against the shared
 * host. CreateDelivery makes each starting delivery through Orders/CreateOrder. SentDelivery then
 * assigns a courier and sends it as a Front user would. FullUpdate and MobileSync serialise an
 * anonymous-object request with Json.NET, publish it, and wait for the reply with the same
 * correlation id. Item, InCombo, Combo and Payment build the JSON shapes both commands take.
 * Results are checked both in the reply JSON and in the Front's delivery read back by Delivery.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Cloud;
using FrontHost.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.Transport.Tests
{
    [Collection(WholePathCollection.Name)]
    public sealed class FullOrderUpdateTests
    {
        private const string Margherita = "53000000-0000-0000-0000-000000000001";
        private const string Pepperoni = "53000000-0000-0000-0000-000000000002";
        private const string Cola = "53000000-0000-0000-0000-000000000003";
        private const string ExtraCheese = "53000000-0000-0000-0000-000000000011";
        private const string Size30 = "51000000-0000-0000-0000-000000000001";
        private const string Size40 = "51000000-0000-0000-0000-000000000002";
        private const string Cash = "61000000-0000-0000-0000-000000000001";
        private const string Card = "61000000-0000-0000-0000-000000000002";
        private const string WithoutWriteoff = "65000000-0000-0000-0000-000000000001";
        private readonly WholePath path;

        public FullOrderUpdateTests(WholePath path) => this.path = path;

        [Fact]
        public void BringsTheDeliveryToTheRequestedStateAndUploadsTheResult()
        {
            // Fresh position, combo and combo-source ids, so repeated runs on the shared host
            // never reuse an order line.
            Guid pizza = New(), cola = New(), comboPizza = New(), comboCola = New(), combo = New(), source = New(), added = New(), cheese = New(), added2 = New();
            // The starting order: a pizza, three colas, a combo of pepperoni and cola, and one
            // cash payment of 500.
            var id = CreateDelivery(new[] { Item(pizza, Margherita, 1, 450), Item(cola, Cola, 3, 90), Item(comboPizza, Pepperoni, 1, 520, Size30, combo: InCombo(combo)),
                Item(comboCola, Cola, 1, 90, combo: InCombo(combo)) }, new[] { Combo(combo, source, 1) }, new[] { Payment("CashPayment", Cash, 500) });
            var newPizza = Item(added, Margherita, 1, 450, Size30, new[] { new { ProductId = ExtraCheese, Amount = 2, Price = 60, PositionId = cheese } });
            var newPepperoni = Item(added2, Pepperoni, 2, 720, Size40);
            var card = Payment("CardPayment", Card, 2000);

            // Order is the wanted end state, and Add and Delete list the differences. The pizza
            // goes, colas drop from 3 to 1 (Delete lists 2), the combo goes from 1 to 2, two items
            // are added, and cash is swapped for card.
            var result = FullUpdate(new
            {
                UpdateId = New(),
                Order = new
                {
                    Id = id, Combos = new[] { Combo(combo, source, 2) }, Payments = new[] { card },
                    Items = new[] { Item(cola, Cola, 1, 90), Item(comboPizza, Pepperoni, 2, 520, Size30, combo: InCombo(combo)), Item(comboCola, Cola, 2, 90, combo: InCombo(combo)), newPizza, newPepperoni }
                },
                Add = new { Items = new[] { newPizza, newPepperoni }, Payments = new[] { card }, Comment = "Leave at the door" },
                Delete = new { Items = new[] { Item(pizza, Margherita, 1, 450), Item(cola, Cola, 2, 90) }, Combos = new[] { Combo(combo, source, 1) }, Payments = new[] { Payment("CashPayment", Cash, 500) } },
                GuestsCount = 3
            });

            Assert.Equal(JTokenType.Null, result["Error"].Type);
            Assert.Equal(id, (Guid)result["Order"]["Id"]);
            var order = Delivery(id);
            // Id and amount pairs are sorted on both sides so item order doesn't matter.
            Assert.Equal(new[] { $"{cola} 1", $"{comboPizza} 2", $"{comboCola} 2", $"{added} 1", $"{added2} 2" }.OrderBy(s => s),
                order.Items.OfType<IOrderCookingItem>().Select(i => $"{i.Id} {i.Amount:0}").OrderBy(s => s));
            // The added pizza's single modifier keeps the requested amount of 2.
            Assert.Equal(2, order.Items.OfType<ProductItem>().Single(i => i.Id == added).AssignedModifiers.Single().Amount);
            Assert.Equal(2, order.Combos.Single().Amount);
            Assert.Equal("Card 2000", string.Join(",", order.Payments.Select(p => $"{p.Type.Name} {p.Sum:0}")));
            Assert.Equal(("Leave at the door", 3), (order.Comment, order.EstimatedGuestsCount));
        }

        [Fact]
        public void ReportsInconsistentItemsWhenTheFrontsItemHasChangedMeanwhile()
        {
            var cola = New();
            var id = CreateDelivery(new[] { Item(cola, Cola, 2, 90) });
            var session = path.Front.Operations.CreateEditSession();
            // The Front raises the amount to 4 behind the request's back; the request still
            // believes it is 2 and removes 1.
            session.ChangeOrderCookingItemAmount(4, (IOrderCookingItem)Delivery(id).Items.Single(), Delivery(id));
            path.Front.Operations.SubmitChanges(session, path.Front.Operations.GetDefaultCredentials());

            var result = FullUpdate(new { UpdateId = New(), Order = new { Id = id, Items = new[] { Item(cola, Cola, 1, 90) } }, Delete = new { Items = new[] { Item(cola, Cola, 1, 90) } } });

            // 196 is the error code this test expects, and InconsistentEntities lists 0. The
            // removal still applies to the Front's real amount: 4 − 1 = 3, both in the reply and
            // on the Front.
            Assert.Equal(196, (int)result["Error"]["Code"]);
            Assert.Equal(new[] { 0 }, result["Error"]["InconsistentEntities"].Values<int>());
            Assert.Equal(3m, (decimal)result["Order"]["Items"].Single()["Amount"]);
            Assert.Equal(3m, ((IOrderCookingItem)Delivery(id).Items.Single()).Amount);
        }

        [Theory]
        [InlineData("unknown order", 110)]
        [InlineData("unknown product", 104)]
        [InlineData("no order", 500)]
        [InlineData("unknown discount card", 133)]
        public void ReportsWhatStoppedTheUpdate(string mistake, int code)
        {
            var cola = New();
            // For the unknown-order case, the id is a fresh Guid that no delivery has.
            var id = mistake == "unknown order" ? New() : CreateDelivery(new[] { Item(cola, Cola, 1, 90) });
            var unknown = Item(New(), New().ToString(), 1, 10);
            // Picks the request by case: one with no Order, one with an unknown discount card
            // track, or one whose new item has a random product id in both Order and Add.
            var request = mistake == "no order"
                ? (object)new { UpdateId = New() }
                : mistake == "unknown discount card"
                ? (object)new { UpdateId = New(), Order = new { Id = id, Items = new[] { Item(cola, Cola, 1, 90) }, DiscountsInfo = new { Card = new { Track = "9999" } } } }
                : new { UpdateId = New(), Order = new { Id = id, Items = new[] { Item(cola, Cola, 1, 90), unknown } }, Add = new { Items = new[] { unknown } } };

            var result = FullUpdate(request);

            Assert.Equal(code, (int)result["Error"]["Code"]);
            // The reply carries no order when the update stops.
            Assert.Equal(JTokenType.Null, result["Order"].Type);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void SplitsOffTheRemovedAmountAndWritesItOffIfPrinted(bool compound, bool printed)
        {
            var position = New();
            var secondary = New();
            // Either a compound pizza whose primary component holds the position id, or a plain
            // item with that position.
            object Pizza(decimal amount) => compound
                ? new
                {
                    Type = "CompoundOrderItem", ProductSizeId = Size30, Amount = amount, PrimaryComponent = new { ProductId = Margherita, Price = 450, PositionId = position },
                    SecondaryComponent = new { ProductId = Pepperoni, Price = 520, PositionId = secondary }
                }
                : Item(position, Margherita, amount, 450, Size30);
            var id = CreateDelivery(new[] { Pizza(3) });
            // Printing before the update decides whether the removed amount is written off.
            if (printed)
                path.Front.Operations.PrintOrderItems(Delivery(id), Delivery(id).Items.OfType<IOrderCookingItem>(), path.Front.Operations.GetDefaultCredentials());

            // Takes the pizza from 3 to 1, deleting 2 with a removal type and comment.
            var result = FullUpdate(new
            {
                UpdateId = New(), Order = new { Id = id, Items = new[] { Pizza(1) } }, Delete = new { Items = new[] { Pizza(2) } },
                RemovalTypeId = WithoutWriteoff, RemovalComment = "The client changed his mind"
            });

            Assert.Equal(JTokenType.Null, result["Error"].Type);
            var items = Delivery(id).Items.OfType<CookingItem>().ToList();
            var kept = items.Single(i => !i.Deleted);
            // For a compound item, the kept line is identified by its primary component's id.
            Assert.Equal((position, 1m), (kept is CompoundItem c ? c.PrimaryComponent.Id : kept.Id, kept.Amount));
            // A deleted split-off line of 2 carrying the removal comment exists only when the
            // items were printed; otherwise the amount simply drops.
            Assert.Equal(printed ? new[] { "2 The client changed his mind" } : new string[0], items.Where(i => i.Deleted).Select(i => $"{i.Amount:0} {i.DeletionMethod.Comment}"));
        }

        [Fact]
        public void SynchronisesTheNamedDeliveriesAndRepliesToTheReplyQueue()
        {
            var delivered = SentDelivery();
            var late = SentDelivery();

            // One sync carries two deliveries: one delivered with an externally processed card
            // payment of 700, and one still Confirmed with a problem reported.
            var reply = MobileSync(new
            {
                SyncRevision = 5,
                ChangedDeliveries = new object[]
                {
                    new { Id = delivered, DeliveryStatus = "Delivered", DeliveryDate = new DateTime(2030, 12, 31, 19, 40, 0), PaymentItems = new[] { new { Sum = 700, PaymentTypeId = Card, IsProcessedExternally = true } } },
                    new { Id = late, DeliveryStatus = "Confirmed", Problem = new { HasProblem = true, Problem = "The client does not answer" } }
                }
            });

            // The reply lists the orders in request order, with no errors.
            Assert.Equal(new[] { delivered, late }, reply["Orders"].Select(o => (Guid)o["Id"]));
            Assert.Empty(reply["Errors"]);
            var first = Delivery(delivered);
            Assert.Equal((DeliveryStatus.Delivered, new DateTime(2030, 12, 31, 19, 40, 0)), (first.DeliveryStatus, first.ActualDeliverTime.Value));
            Assert.Contains(first.Payments, p => p.Type.Id == new Guid(Card) && p.Sum == 700 && p.Status == Data.Payments.PaymentStatus.Processed);
            // "Confirmed" in the request leaves the sent delivery OnWay on the Front, with the
            // problem flag and comment set.
            Assert.Equal((DeliveryStatus.OnWay, true, "The client does not answer"), (Delivery(late).DeliveryStatus, Delivery(late).HasProblem, Delivery(late).ProblemComment));
        }

        [Theory]
        [InlineData("unknown order", 110)]
        [InlineData("delivered without a date", 172)]
        [InlineData("not on the way at the Front", 173)]
        public void ReportsADeliveryItCannotSynchronise(string mistake, int code)
        {
            // Picks the id by case: a fresh Guid, a created but unsent delivery, or a sent
            // delivery.
            var id = mistake == "unknown order" ? New() : mistake == "not on the way at the Front" ? CreateDelivery(new[] { Item(New(), Cola, 1, 90) }) : SentDelivery();
            var date = mistake == "delivered without a date" ? (DateTime?)null : DateTime.Now;

            var reply = MobileSync(new { SyncRevision = 1, ChangedDeliveries = new[] { new { Id = id, DeliveryStatus = "Delivered", DeliveryDate = date } } });

            Assert.Empty(reply["Orders"]);
            Assert.Equal((id, code), (reply["Errors"].Select(e => ((Guid)e["Id"], (int)e["Code"])).Single()));
            // The null-conditional lets the unknown-order case compare a missing delivery with
            // Delivered.
            Assert.NotEqual(DeliveryStatus.Delivered, Delivery(id)?.DeliveryStatus);
        }

        [Fact]
        public void SkipsChangesOfARevisionAlreadyApplied()
        {
            var id = SentDelivery();
            // Builds a sync request that carries a single problem for the sent delivery under the
            // given revision.
            object Problem(long revision, string text) => new { SyncRevision = revision, ChangedDeliveries = new[] { new { Id = id, DeliveryStatus = "Confirmed", Problem = new { HasProblem = true, Problem = text } } } };

            MobileSync(Problem(7, "first"));
            // The second request reuses revision 7, so its change is skipped and the reply still
            // shows the first text.
            var reply = MobileSync(Problem(7, "second"));

            Assert.Equal("first", Delivery(id).ProblemComment);
            Assert.Equal("first", (string)reply["Orders"].Single()["Problem"]["Description"]);
        }

        private static Guid New() => Guid.NewGuid();

        private static object Item(Guid position, string product, decimal amount, decimal price, string size = null, object[] modifiers = null, object combo = null) =>
            new { Type = "ProductOrderItem", ProductId = product, ProductSizeId = size, Amount = amount, Price = price, PositionId = position, Modifiers = modifiers, ComboItemInformation = combo };

        private static object InCombo(Guid combo) => new { ComboId = combo, ComboGroupId = New(), ComboGroupName = "Group" };

        private static object Combo(Guid id, Guid source, int amount) => new { Id = id, Name = "Pizza + drink", Amount = amount, Price = 560, SourceId = source };

        private static object Payment(string type, string paymentType, decimal sum) => new { Type = type, PaymentTypeId = paymentType, Sum = sum };

        /// <summary>
        /// The cast passes null through when no delivery has the id.
        /// </summary>
        private DeliveryOrder Delivery(Guid id) => (DeliveryOrder)path.Front.Operations.TryGetDeliveryOrderById(id);

        private Guid CreateDelivery(object[] items, object[] combos = null, object[] payments = null)
        {
            var id = New();
            // A courier delivery due two hours from now, for an anonymous customer at a fixed
            // street id. Json.NET writes null combos and payments as JSON nulls.
            var status = path.Command("Orders/CreateOrder", JsonConvert.SerializeObject(new
            {
                Id = id, DeliveryId = New(), OrderServiceType = "DeliveryByCourier", CompleteBefore = DateTime.Now.AddHours(2), Phone = "+70000000013",
                Customer = new { Type = "AnonymousCustomer", Name = "Test" }, DeliveryPoint = new { Address = new { Street = new { Id = "81000000-0000-0000-0000-000000000001" }, House = "1" } },
                Items = items, Combos = combos, Payments = payments
            }));
            Assert.Contains("SuccessCommandStatus", status.Body);
            return id;
        }

        // A delivery that a Front user sent with a courier.
        private Guid SentDelivery()
        {
            var id = CreateDelivery(new[] { Item(New(), Pepperoni, 1, 520, Size30), Item(New(), Cola, 2, 90) });
            var operations = path.Front.Operations;
            var credentials = operations.GetDefaultCredentials();
            var session = operations.CreateEditSession();
            // The courier is set and submitted before preparing and sending; each step reads the
            // delivery again by id.
            session.ChangeDeliveryCourier(true, Delivery(id), operations.GetUserById(new Guid("40000000-0000-0000-0000-000000000003")));
            operations.SubmitChanges(session, credentials);
            operations.PrepareDeliveryForSending(Delivery(id), credentials, false);
            operations.SendDelivery(Delivery(id), credentials);
            return id;
        }

        private JObject FullUpdate(object request)
        {
            // Publish returns the correlation id that the SaveFullOrderUpdate reply is matched on.
            var correlationId = path.Cloud.Publish("Orders/FullOrderUpdate", JsonConvert.SerializeObject(request));
            return JObject.Parse(path.Cloud.WaitFor(r => r.CorrelationId == correlationId && r.Route == "Orders/SaveFullOrderUpdate", WholePath.Timeout).Body);
        }

        private JObject MobileSync(object request)
        {
            var correlationId = path.Cloud.Publish("Orders/MobileSyncOrders", JsonConvert.SerializeObject(request));
            // The sync reply comes on the reply queue with an empty route, matched by correlation
            // id.
            return JObject.Parse(path.Cloud.WaitFor(r => r.CorrelationId == correlationId && r.Queue == CloudQueues.Reply && r.Route.Length == 0, WholePath.Timeout).Body);
        }
    }
}
