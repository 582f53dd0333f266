/*
 * End-to-end tests of the transport plug-in inside a Front host, run through the collection's
 * shared WholePath fixture. Each test either publishes cloud messages with path.Cloud.Publish or
 * calls plug-in operations as another plug-in with path.Front.CallPluginOperation. It then waits
 * on what the fake cloud received or on text in the log. Tests that need other cloud settings run
 * inside WithCloud, which changes path.Cloud.Options, waits for fresh handshakes, and in a finally
 * block sets them back and waits again, since later tests expect the plain settings. The other
 * helpers start a troubleshooter and build request JSON and headers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Exceptions;
using Cloud;
using iikoTransport.TransportService.Client;
using iikoTransport.TransportService.Contracts;
using Newtonsoft.Json.Linq;
using Troubleshooter;
using Xunit;

namespace Brarovo.Front.Api.Transport.Tests
{
    /// <summary>
    ///     Terminal group data and logs through the troubleshooter, cloud calls to other plug-ins, the external operations the
    ///     plug-in gives other plug-ins, bug reports and the HTTP exchange.
    /// </summary>
    [Collection(WholePathCollection.Name)]
    public sealed class CloudIntegrationTests
    {
        /// <summary>
        /// License module id the tests act under when calling the plug-in as another plug-in.
        /// OtherPlugin + 1 (8) serves as a module the cloud does not allow, and the expected
        /// messages name them as Plug-in 7 and Plug-in 8.
        /// </summary>
        private const int OtherPlugin = 7;
        /// <summary>
        /// Only the check-updates test waits this long, because it waits for a periodic report
        /// rather than for an answer to its own request.
        /// </summary>
        private static readonly TimeSpan LongTimeout = TimeSpan.FromSeconds(90);
        /// <summary>
        /// Taken once, from the local date, when the class is first used; it has to match the date
        /// in front-&lt;date&gt;.log and the FromDate that CollectRequest builds from
        /// DateTime.Today.
        /// </summary>
        private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");
        private readonly WholePath path;

        public CloudIntegrationTests(WholePath path) => this.path = path;

        /// <summary>
        /// The restaurant's first terminal; cloud calls carry its id as TrnTerminalId, and proxied
        /// calls are expected to report it.
        /// </summary>
        private Guid TerminalId => path.Front.Restaurant.Terminals[0].Id;

        #region Terminal group data and logs

        /// <summary>
        /// Asks for both the front logs and the front data collectors. The answer comes on the
        /// reply queue under the same correlation id, with no FaultMessage and a Location that
        /// Upload resolves to the PUT the fake cloud took; that PUT's body lists the zipped files.
        /// The troubleshooter's last request must carry today as FromDate.
        /// </summary>
        [Fact]
        public void GetTerminalGroupData_UploadsWhatTheTroubleshooterCollectedAndAnswersTheReplyQueue()
        {
            using (var troubleshooter = Troubleshooter())
            {
                var id = path.Cloud.Publish("Internal/GetTerminalGroupData", CollectRequest(null, TroubleshooterService.FrontLogsCollector, TroubleshooterService.FrontDataCollector));

                var reply = JObject.Parse(path.Cloud.WaitFor(r => r.CorrelationId == id && r.Queue == CloudQueues.Reply, WholePath.Timeout).Body);
                Assert.Null((string)reply["FaultMessage"]);
                Assert.Contains($"logs/front-{Today}.log", Upload((string)reply["Location"]).Body);
                Assert.Contains("Messages.sdf", Upload((string)reply["Location"]).Body);
                Assert.Equal(Today, troubleshooter.Requests.Last().FromDate.ToString("yyyy-MM-dd"));
            }
        }

        /// <summary>
        /// Each case yields a FaultMessage and no Location: an unknown collector id is named back
        /// by the troubleshooter; toDays -1 sets ToDate to yesterday 23:00, before FromDate (today
        /// 00:00); with no troubleshooter running, the call fails with EndpointNotFoundException.
        /// </summary>
        [Theory]
        [InlineData("99999999-0000-0000-0000-000000000001", 0, true, "Unknown data collector(s): 99999999-0000-0000-0000-000000000001.")]
        [InlineData(null, -1, true, "is after ToDate")]
        [InlineData(null, 0, false, "EndpointNotFoundException")]
        public void GetTerminalGroupData_AnswersTheTroubleshooterFault(string collector, int toDays, bool troubleshooterRuns, string fault)
        {
            // A using over null is allowed in C# and disposes nothing, so the case without a
            // troubleshooter shares this body.
            using (troubleshooterRuns ? Troubleshooter() : null)
            {
                // The front logs collector is always asked for; the case's collector id, when
                // given, is added after it.
                var collectors = collector == null ? new[] { TroubleshooterService.FrontLogsCollector } : new[] { TroubleshooterService.FrontLogsCollector, Guid.Parse(collector) };
                var id = path.Cloud.Publish("Internal/GetTerminalGroupData", CollectRequest(null, collectors, toDays));

                var reply = JObject.Parse(path.Cloud.WaitFor(r => r.CorrelationId == id && r.Queue == CloudQueues.Reply, WholePath.Timeout).Body);
                Assert.Null((string)reply["Location"]);
                Assert.Contains(fault, (string)reply["FaultMessage"]);
            }
        }

        /// <summary>
        /// The full-logs command carries LogsCollectionType CollectAllLogsByTroubleShooter. It is
        /// answered not on the reply queue but with a Commands/CollectedTerminalGroupFullLogs
        /// message under the command's correlation id, holding one entry per terminal; the test
        /// restaurant has one.
        /// </summary>
        [Fact]
        public void CollectTerminalGroupFullLogs_UploadsEachTerminalsLogsAndSendsTheirLocations()
        {
            using (Troubleshooter())
            {
                var id = path.Cloud.Publish("Commands/CollectTerminalGroupFullLogs", CollectRequest("CollectAllLogsByTroubleShooter", TroubleshooterService.FrontLogsCollector));

                var logs = JObject.Parse(path.Cloud.WaitFor(r => r.CorrelationId == id && r.Route == "Commands/CollectedTerminalGroupFullLogs", WholePath.Timeout).Body);
                Assert.Equal(path.Front.Restaurant.TerminalGroup.Id, (Guid)logs["TerminalGroupId"]);
                var log = Assert.Single(logs["Logs"]);
                Assert.Equal(path.Front.Restaurant.Terminals[0].Name, (string)log["TerminalName"]);
                // The fake storage describes what it took: the PUT's size and a zip whose only
                // entry is today's front log.
                Assert.Matches($@"^PUT \d+ bytes, zip of \[logs/front-{Today}\.log \(\d+ bytes\)\]$", Upload((string)log["Location"]).Body);
            }
        }

        /// <summary>
        /// Without a running troubleshooter the terminal still gets an entry, with Location set to
        /// JSON null, and the failure is logged with the terminal's name and the local address.
        /// </summary>
        [Fact]
        public void CollectTerminalGroupFullLogs_GivesNoLocationForATerminalWhoseTroubleshooterIsNotRunning()
        {
            var id = path.Cloud.Publish("Commands/CollectTerminalGroupFullLogs", CollectRequest("CollectAllLogsByTroubleShooter", TroubleshooterService.FrontLogsCollector));

            var log = Assert.Single(JObject.Parse(path.Cloud.WaitFor(r => r.CorrelationId == id && r.Route == "Commands/CollectedTerminalGroupFullLogs", WholePath.Timeout).Body)["Logs"]);
            // Comparing the token type checks for an explicit null: a missing Location would make
            // the indexer give a C# null, and .Type would then throw NullReferenceException.
            Assert.Equal(JTokenType.Null, log["Location"].Type);
            Assert.Contains($"Failed collecting logs from terminal {path.Front.Restaurant.Terminals[0].Name} with ip 127.0.0.1", path.LogText());
        }

        #endregion

        #region Cloud calls to other plug-ins

        /// <summary>
        /// The other plug-in registers the route under either service name, and the route gets a
        /// fresh Guid suffix so no call from another test can match it. The published message
        /// carries TrnIsCloudCall, module 7 and the terminal id. The plug-in must pass the body on
        /// unchanged to that operation, together with the terminal id.
        /// </summary>
        [Theory]
        [InlineData("CloudApiIn")]
        [InlineData("braratroCloud")]
        public void CloudCall_GoesToTheOperationTheOtherPluginRegistered(string service)
        {
            var route = "Loyalty/Recalculate" + Guid.NewGuid().ToString("N");
            using (path.Front.RegisterPluginOperation(OtherPlugin, service, route))
            {
                path.Cloud.Publish(route, "{\"Items\":[101,201]}", headers: CloudCallHeaders(OtherPlugin.ToString(), TerminalId.ToString()));

                // Polls the recorded external calls until one for this route shows up, and Until
                // returns that call.
                var call = WholePath.Until(() => path.Front.ExternalCalls.SingleOrDefault(c => c.Operation == route), c => c != null);
                Assert.Equal((service, "{\"Items\":[101,201]}", TerminalId), (call.Service, call.Request, call.TerminalId));
            }
        }

        /// <summary>
        /// Cases: the operation registered under a service the plug-in does not route to, or not
        /// registered at all; the call naming module 8; an unknown terminal; or a module id that is
        /// not a number. {0} in the expected text is replaced by the route.
        /// </summary>
        [Theory]
        [InlineData("OtherService", "7", null, "Plugin method is not registered [PluginLicense: 7, TerminalId: , Route: {0}]")]
        [InlineData(null, "7", null, "Plugin method is not registered [PluginLicense: 7, TerminalId: , Route: {0}]")]
        [InlineData("CloudApiIn", "8", null, "Plugin method is not registered [PluginLicense: 8, TerminalId: , Route: {0}]")]
        [InlineData("CloudApiIn", "7", "99999999-0000-0000-0000-000000000002", "Terminal not found by TerminalId \"99999999-0000-0000-0000-000000000002\".")]
        [InlineData("CloudApiIn", "seven", null, "Unable to parse passed LicenseModuleId \"seven\" as valid integer.")]
        public void CloudCall_ThatCannotBeRoutedIsLogged(string service, string module, string terminal, string logged)
        {
            var route = "Loyalty/Recalculate" + Guid.NewGuid().ToString("N");
            using (service == null ? null : path.Front.RegisterPluginOperation(OtherPlugin, service, route))
            {
                path.Cloud.Publish(route, "{}", headers: CloudCallHeaders(module, terminal));

                // Besides the formatted text, the log must contain the route itself, which matters
                // for the cases whose text has no {0}.
                WholePath.Until(path.LogText, log => log.Contains(string.Format(logged, route)) && log.Contains(route));
                // Checked only after the log line is there, so the plug-in has finished with the
                // message when the absence of a call is asserted.
                Assert.DoesNotContain(path.Front.ExternalCalls, c => c.Operation == route);
            }
        }

        #endregion

        #region External operations for other plug-ins

        /// <summary>
        /// WithCloud has already waited for two handshakes under SkipAuthentication, so the count
        /// is taken after any switch the new option caused. Two more handshakes must then add no
        /// "Switch exchange strategy" line.
        /// </summary>
        [Fact]
        public void Handshake_ThatSkipsAuthenticationKeepsTheExchangeItMade()
        {
            WithCloud(options => options.ExchangeOptions = FrontExchangeOptions.SkipAuthentication, options => options.ExchangeOptions = FrontExchangeOptions.None, () =>
            {
                var switches = Regex.Matches(path.LogText(), "Switch exchange strategy").Count;

                Handshakes();

                Assert.Equal(switches, Regex.Matches(path.LogText(), "Switch exchange strategy").Count);
            });
        }

        /// <summary>
        /// Called as plug-in 7 with a null request. It answers true under the normal settings,
        /// false while the cloud answers handshakes with the exchange disabled, and true again once
        /// WithCloud has restored the setting and seen two handshakes.
        /// </summary>
        [Fact]
        public void IsAvailable_AnswersWhetherTheHandshakeHolds()
        {
            Assert.True(IsAvailable());
            WithCloud(options => options.ExchangeDisabled = true, options => options.ExchangeDisabled = false, () => Assert.False(IsAvailable()));
            Assert.True(IsAvailable());
        }

        // Both the older iikoTransport/Call and CloudApiOut/CloudApiCall, under one change of what the cloud allows.
        [Fact]
        public void CloudCallOfAPlugin_IsProxiedToTheCloudWithItsIdentityAndAnswered()
        {
            // AllowSync puts plug-in 7 under the "Sync" key, the first part of the proxied route,
            // for the whole loop; the restore sets AllowedRequestModules back to null.
            WithCloud(AllowSync, options => options.AllowedRequestModules = null, () =>
            {
                foreach (var (service, operation) in new[] { ("iikoTransport", "Call"), ("CloudApiOut", "CloudApiCall") })
                {
                    // Each call gets its own correlation id, passed in CallSettings, so Single
                    // below finds exactly the cloud call made for it.
                    var id = Guid.NewGuid();
                    var response = path.Front.CallPluginOperation<JObject, JObject>(OtherPlugin, service, operation, ProxyRequest(id, "{\"ChangedEntity\":\"Ride\",\"FrontRevision\":0,\"ResponseExpected\":true}"));

                    Assert.Equal(JTokenType.Null, response["ExceptionType"].Type);
                    Assert.Equal(0, (int)JObject.Parse((string)response["Body"])["StartRevision"]);
                    var call = path.Cloud.Received.Single(r => r.Route == "Sync/NotifyEntityChanged" && r.CorrelationId == id);
                    // The cloud call must carry the calling plug-in's module id, the terminal's id
                    // and, as TrnAppId, the fake cloud's RabbitUser.
                    Assert.Equal((OtherPlugin.ToString(), TerminalId.ToString(), path.Cloud.Options.RabbitUser),
                        (call.Headers["TrnLicenseModuleId"], call.Headers["TrnTerminalId"], call.Headers["TrnAppId"]));
                }
            });
        }

        [Fact]
        public void CloudCallOfAPlugin_ThatIsNotAllowedIsRefused()
        {
            // Plug-in 8 is not under the "Sync" key, so both services refuse it. Plug-in 7 is
            // allowed, but CloudApiCall refuses it when its CallSettings.Headers set AppId itself.
            // In no case may the cloud receive anything with the call's correlation id.
            var cases = new[]
            {
                ("iikoTransport", "Call", OtherPlugin + 1, (string)null, "Method Sync/NotifyEntityChanged is not allowed for plugin Plug-in 8"),
                ("CloudApiOut", "CloudApiCall", OtherPlugin + 1, null, "Method Sync/NotifyEntityChanged is not allowed for plugin Plug-in 8"),
                ("CloudApiOut", "CloudApiCall", OtherPlugin, "AppId", "CloudApi system headers couldn't be added manually.")
            };
            WithCloud(AllowSync, options => options.AllowedRequestModules = null, () =>
            {
                foreach (var (service, operation, caller, header, error) in cases)
                {
                    var id = Guid.NewGuid();
                    var request = ProxyRequest(id, "{}");
                    if (header != null)
                        request["CallSettings"]["Headers"] = new JObject { [header] = "mine" };

                    var e = Assert.Throws<ExternalOperationCallingException>(() => path.Front.CallPluginOperation<JObject, JObject>(caller, service, operation, request));
                    Assert.Equal(error, e.Message);
                    Assert.DoesNotContain(path.Cloud.Received, r => r.CorrelationId == id);
                }
            });

            // A cloud that names no allowed modules allows nothing.
            foreach (var (service, operation) in new[] { ("iikoTransport", "Call"), ("CloudApiOut", "CloudApiCall") })
                Assert.Equal("Method Sync/NotifyEntityChanged is not allowed for plugin Plug-in 7",
                    Assert.Throws<ExternalOperationCallingException>(() => path.Front.CallPluginOperation<JObject, JObject>(OtherPlugin, service, operation, ProxyRequest(Guid.NewGuid(), "{}"))).Message);
        }

        /// <summary>
        /// A body of "[]" is a JSON array the cloud cannot deserialize, and the cloud answers 500
        /// InternalServerError. The plug-in hands the caller the exception's assembly-qualified
        /// type name rather than throwing. It also logs the status code in the one response line
        /// for the call's correlation id.
        /// </summary>
        [Fact]
        public void CloudCallOfAPlugin_ThatTheCloudFailsLogsTheHttpStatusCode()
        {
            WithCloud(AllowSync, options => options.AllowedRequestModules = null, () =>
            {
                var id = Guid.NewGuid();
                var response = path.Front.CallPluginOperation<JObject, JObject>(OtherPlugin, "CloudApiOut", "CloudApiCall", ProxyRequest(id, "[]"));

                Assert.Equal("iikoTransport.ServiceClient.HttpUnsuccessfulStatusCodeException, iikoTransport.ServiceClient", (string)response["ExceptionType"]);
                Assert.Contains("): 500 InternalServerError Cannot deserialize", path.LogText().Split('\n').Single(line => line.Contains($"Response [CorrelationId: \"{id}\"")));
            });
        }

        /// <summary>
        /// The order gets two external data items. The other plug-in then reports an update naming
        /// three keys, one of which the order lacks, and a deletion of one key. The cloud must
        /// receive only the key/value pairs that exist, in the order given, and the deleted keys as
        /// sent; both messages are picked out by the order id in their body.
        /// </summary>
        [Fact]
        public void OrderExternalDataChanges_OfAnotherPluginAreSentToTheCloud()
        {
            var order = TableOrder();
            var session = path.Front.Operations.CreateEditSession();
            session.AddOrderExternalData("loyalty.card", new ExternalDataItem("1234", true), order);
            session.AddOrderExternalData("loyalty.level", new ExternalDataItem("gold", true), order);
            path.Front.Operations.SubmitChanges(session, path.Front.Operations.GetDefaultCredentials());

            Assert.True(path.Front.CallPluginOperation<(Guid, string[]), bool>(OtherPlugin, "CloudApiService", "OrderExternalDataUpdated", (order.Id, new[] { "loyalty.card", "loyalty.level", "loyalty.none" })));
            Assert.True(path.Front.CallPluginOperation<(Guid, string[]), bool>(OtherPlugin, "CloudApiService", "OrderExternalDataDeleted", (order.Id, new[] { "loyalty.card" })));

            var updated = JObject.Parse(path.Cloud.WaitFor(r => r.Route == "Orders/SaveOrderExternalDataUpdated" && r.Body.Contains(order.Id.ToString()), WholePath.Timeout).Body);
            Assert.Equal("[{\"Key\":\"loyalty.card\",\"Value\":\"1234\"},{\"Key\":\"loyalty.level\",\"Value\":\"gold\"}]", updated["ExternalData"].ToString(Newtonsoft.Json.Formatting.None));
            var deleted = JObject.Parse(path.Cloud.WaitFor(r => r.Route == "Orders/SaveOrderExternalDataDeleted" && r.Body.Contains(order.Id.ToString()), WholePath.Timeout).Body);
            Assert.Equal(new[] { "loyalty.card" }, deleted["Keys"].ToObject<string[]>());
        }

        /// <summary>
        /// An order id that was never saved, or an existing order with an empty key array, is
        /// refused with the message shown; {0} becomes the order id.
        /// </summary>
        [Theory]
        [InlineData("OrderExternalDataUpdated", false, "loyalty.card", "Order with id {0} does not exists!")]
        [InlineData("OrderExternalDataDeleted", false, "loyalty.card", "Order with id {0} does not exists!")]
        [InlineData("OrderExternalDataUpdated", true, null, "Request doesn`t contains external data keys.")]
        [InlineData("OrderExternalDataDeleted", true, null, "Request doesn`t contains external data keys.")]
        public void OrderExternalDataChanges_OfAnUnknownOrderOrWithoutKeysAreRefused(string operation, bool orderExists, string key, string error)
        {
            // For the unknown-order cases, a fresh Guid that no order has.
            var orderId = orderExists ? TableOrder().Id : Guid.NewGuid();

            var e = Assert.Throws<ExternalOperationCallingException>(() =>
                path.Front.CallPluginOperation<(Guid, string[]), bool>(OtherPlugin, "CloudApiService", operation, (orderId, key == null ? new string[0] : new[] { key })));
            Assert.Equal(string.Format(error, orderId), e.Message);
        }

        #endregion

        #region Bug reports

        /// <summary>
        /// Turns bug reports on and then disables the exchange, so the plug-in's handshake is
        /// refused. A Sentry envelope posted after the start must name HandshakeExchangeDisabled
        /// and carry the terminal group and organization ids. The inner restore runs first, so the
        /// exchange comes back before bug reports are turned off again.
        /// </summary>
        [Fact]
        public void BugReportService_SendsHandshakeErrorsToTheSentryTheHandshakeNames()
        {
            var since = DateTime.UtcNow;
            WithCloud(options => options.BugReportsDisabled = false, options => options.BugReportsDisabled = true, () =>
                WithCloud(options => options.ExchangeDisabled = true, options => options.ExchangeDisabled = false, () =>
                {
                    var report = path.Cloud.WaitFor(r => r.Route == "sentry/api/1/envelope" && r.Time > since && r.Body.Contains("HandshakeExchangeDisabled"), WholePath.Timeout);
                    Assert.Contains($"\"terminalGroupId\":\"{path.Front.Restaurant.TerminalGroup.Id}\"", report.Body);
                    Assert.Contains($"\"organizationId\":\"{path.Cloud.Options.OrganizationId}\"", report.Body);
                }));
        }

        [Fact]
        public void BugReportNotifier_PostsItsReportWhenTheMessagesDatabaseIsRecreated()
        {
            // A Front whose Messages.sdf (with the plug-in's tables) has outgrown the maximum size, with a message too big for its free space.
            var data = Directory.CreateDirectory(path.DataDirectory + "-full").FullName;
            // The copy sits in a directory of its own, so the fixture's own database is left as it
            // is.
            var database = Path.Combine(data, "Messages.sdf");
            File.Copy(Path.Combine(path.DataDirectory, "Messages.sdf"), database, true);
            // SQL Server Compact refuses to grow a database beyond the connection's
            // MaxDatabaseSize (in MB, 256 by default); this connection raises it to 4000 so the
            // padding can be written.
            using (var connection = new System.Data.SqlServerCe.SqlCeConnection(new System.Data.SqlServerCe.SqlCeConnectionStringBuilder { DataSource = database, MaxDatabaseSize = 4000 }.ToString()))
            {
                connection.Open();
                // After all messages are deleted, the padding is 257 × 1,048,576 bytes, one
                // megabyte over the 256 MB default.
                foreach (var sql in new[] { "DELETE FROM Message", "CREATE TABLE Padding (Data BLOB)", "INSERT INTO Padding VALUES (zeroblob(257 * 1048576))" })
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
            }

            var since = DateTime.UtcNow;
            // A second Front host runs under mono in its own process, loading the plug-in's
            // assembly, with FRONTHOST_DATA pointing it at the padded copy.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrontHost.exe")}\" \"{typeof(TransportPlugin).Assembly.Location}\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            start.EnvironmentVariables["FRONTHOST_DATA"] = data;
            using (var process = Process.Start(start))
            {
                // An empty handler with BeginOutputReadLine drains the redirected output, so the
                // host cannot stall on a full pipe.
                process.OutputDataReceived += (sender, e) => { };
                process.BeginOutputReadLine();
                try
                {
                    var table = path.Front.Restaurant.Sections.SelectMany(s => s.Tables).First().Number;
                    // Commands on standard input: create an order on the first table with the
                    // first product, then run plugin-set-data for plug-in 7 with a 6000-character
                    // value.
                    process.StandardInput.WriteLine($"table-order {table} {path.Front.Restaurant.Products.First().Number}");
                    process.StandardInput.WriteLine($"plugin-set-data {OtherPlugin} 1 big={new string('x', 6000)}");

                    // The report must arrive after the host was started; it names the exception
                    // and its type, the terminal group and the company.
                    var report = path.Cloud.WaitFor(r => r.Route == CloudQueues.BugReportRoute && r.Time > since, WholePath.Timeout).Body;
                    Assert.Contains("DatabaseRecreatedException: The database file is larger than the configured maximum database size.", report);
                    Assert.Contains("<errortype>UnhandledException</errortype>", report);
                    Assert.Contains($"<comment>TerminalGroupId: {path.Front.Restaurant.TerminalGroup.Id}</comment>", report);
                    Assert.Contains($"<server>{path.Front.Restaurant.Restaurant.CompanyName}</server>", report);
                }
                finally
                {
                    // quit is sent even when an assertion fails; a host that has not exited after
                    // 60 seconds is killed before the file is measured.
                    process.StandardInput.WriteLine("quit");
                    if (!process.WaitForExit(60000))
                        process.Kill();
                }
            }

            // Once the host is gone, the file holds under 1,048,576 bytes, far below its 257 MB of
            // padding, so the database was recreated rather than kept.
            Assert.True(new FileInfo(database).Length < 1048576);
        }

        #endregion

        #region HTTP exchange

        [Fact]
        public void HttpExchange_TakesCommandsAndSendsStatusesOverHttp()
        {
            // With HTTP exchange and incoming messages on, a command's status comes back over HTTP
            // as Commands/ChangeCommandStatus, and the plug-in must have fetched GetFrontUpdates
            // before that status. After the restore, the same command goes over RMQ again.
            WithCloud(options => options.ExchangeOptions = FrontExchangeOptions.EnableUseHttp | FrontExchangeOptions.ReceiveIncomingMessages,
                options => options.ExchangeOptions = FrontExchangeOptions.None, () =>
                {
                    var status = path.Command("Notifications/Text", "{\"LogLevel\":1,\"Text\":\"Hello over HTTP\"}");

                    Assert.Equal(("HTTP", "Commands/ChangeCommandStatus"), (status.Source, status.Route));
                    Assert.Contains("SuccessCommandStatus", status.Body);
                    Assert.Contains(path.Cloud.Received, r => r.Route == TransportServiceClient.GetFrontUpdatesRoute && r.Time < status.Time);
                    Assert.Contains("Processing http incoming message Notifications/Text", path.LogText());

                    // A message that fails is passed over: the plug-in doesn't fetch its page again and again.
                    var since = DateTime.UtcNow;
                    path.Cloud.Publish("Nope/Unknown", "{}");
                    WholePath.Until(path.LogText, log => log.Contains("Route \"Nope/Unknown\" is not supported."));
                    Thread.Sleep(1000);
                    // From since until one second after the failure is logged, one to three
                    // GetFrontUpdates calls are accepted.
                    Assert.InRange(path.Cloud.Received.Count(r => r.Route == TransportServiceClient.GetFrontUpdatesRoute && r.Time > since), 1, 3);
                });

            Assert.Equal("RMQ", path.Command("Notifications/Text", "{\"LogLevel\":1,\"Text\":\"Hello over RabbitMQ\"}").Source);
        }

        [Theory]
        [InlineData(null, "None")]
        [InlineData("http://127.0.0.1:8079/Transport/CheckUpdates?appId={0}", "Other")]
        public void CheckUpdatesCounter_ReportsHowTheChecksForUpdatesWent(string checkUpdatesUrl, string counter)
        {
            // Reports go out over HTTP every second. With no check URL the expected counter is
            // None; with a URL on port 8079 it is Other. The test waits up to LongTimeout for a
            // FrontCheckUpdatesError report holding that counter with a positive value.
            var since = DateTime.UtcNow;
            WithCloud(options =>
            {
                options.ExchangeOptions = FrontExchangeOptions.EnableUseHttp | FrontExchangeOptions.ReceiveIncomingMessages;
                options.CheckUpdatesUrl = checkUpdatesUrl;
                options.CheckUpdatesStatusFrequencySeconds = 1;
            }, options =>
            {
                options.ExchangeOptions = FrontExchangeOptions.None;
                options.CheckUpdatesUrl = null;
                options.CheckUpdatesStatusFrequencySeconds = null;
            }, () =>
            {
                var report = path.Cloud.WaitFor(r => r.Route == "Transport/FrontCheckUpdatesError" && r.Time > since && r.Source == "HTTP" &&
                                                     JObject.Parse(r.Body)["Counters"][counter] != null, LongTimeout);
                Assert.True((int)JObject.Parse(report.Body)["Counters"][counter] > 0);
            });
        }

        [Fact]
        public void IncomingMessageCounter_ReportsTheCommandsItCountedAgainstTheCloudsCount()
        {
            // With SendIncomeMessagesCounters on, two commands are sent. The
            // Plugins/SentMessagesInfo reports since the start are summed until at least two
            // messages are counted locally and the local total equals the cloud's.
            var since = DateTime.UtcNow;
            WithCloud(options => options.ExchangeOptions = FrontExchangeOptions.SendIncomeMessagesCounters, options => options.ExchangeOptions = FrontExchangeOptions.None, () =>
            {
                path.Command("Notifications/Text", "{\"LogLevel\":1,\"Text\":\"Counted 1\"}");
                path.Command("Notifications/Text", "{\"LogLevel\":1,\"Text\":\"Counted 2\"}");

                WholePath.Until(() => path.Cloud.Received.Where(r => r.Route == "Plugins/SentMessagesInfo" && r.Time > since).Select(r => JObject.Parse(r.Body)).ToList(),
                    infos => infos.Sum(i => (long)i["LocalCount"]) >= 2 && infos.Sum(i => (long)i["LocalCount"]) == infos.Sum(i => (long)i["ServerCount"]));
            });
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Started over the fixture's data directory; the caller disposes it, which the tests do
        /// with using.
        /// </summary>
        private TroubleshooterService Troubleshooter()
        {
            var troubleshooter = new TroubleshooterService(path.DataDirectory);
            troubleshooter.Start();
            return troubleshooter;
        }

        /// <summary>
        /// Asks for today only: toDays 0 makes ToDate today at 23:00.
        /// </summary>
        private static string CollectRequest(string logsCollectionType, params Guid[] collectors) => CollectRequest(logsCollectionType, collectors, 0);

        /// <summary>
        /// FromDate is today at 00:00 and ToDate is today plus toDays at 23:00, so toDays -1 gives
        /// yesterday 23:00, before FromDate. The upload goes by PUT to a fresh name under the fake
        /// cloud's storage route, with two storage headers and a 30-second timeout.
        /// LogsCollectionType is written only when given.
        /// </summary>
        private static string CollectRequest(string logsCollectionType, Guid[] collectors, int toDays)
        {
            var request = new JObject
            {
                ["FromDate"] = DateTime.Today, ["ToDate"] = DateTime.Today.AddDays(toDays).AddHours(23), ["DataCollectorsId"] = new JArray(collectors.Select(c => c.ToString())),
                ["UploadingParameters"] = new JObject
                {
                    ["UploadingAddress"] = $"http://127.0.0.1:8080/{CloudQueues.StorageRoute}/logs-{Guid.NewGuid():N}", ["HttpMethod"] = "PUT",
                    ["Headers"] = new JObject { ["X-Storage-Owner"] = "cloud", ["X-Storage-Kind"] = "logs" }, ["OperationTimeout"] = "00:00:30"
                }
            };
            if (logsCollectionType != null)
                request["LogsCollectionType"] = logsCollectionType;
            return request.ToString();
        }

        /// <summary>
        /// A location must point into the fake cloud's storage. The one request whose route is the
        /// location without the HTTP prefix is what was uploaded there, and Single fails if there
        /// is none or more than one.
        /// </summary>
        private Received Upload(string location)
        {
            Assert.StartsWith(path.Cloud.Options.HttpPrefix + CloudQueues.StorageRoute + "/", location);
            return path.Cloud.Received.Single(r => r.Route == location.Substring(path.Cloud.Options.HttpPrefix.Length));
        }

        private static Dictionary<string, string> CloudCallHeaders(string module, string terminal)
        {
            // TrnLicenseModuleId is always written, even when null; TrnTerminalId is written only
            // when given.
            var headers = new Dictionary<string, string> { ["TrnIsCloudCall"] = "true", ["TrnLicenseModuleId"] = module };
            if (terminal != null)
                headers["TrnTerminalId"] = terminal;
            return headers;
        }

        private bool IsAvailable() => path.Front.CallPluginOperation<object, bool>(OtherPlugin, "CloudAPI", "IsAvailable", null);

        private static void AllowSync(CloudOptions options) => options.AllowedRequestModules = new Dictionary<string, int[]> { ["Sync"] = new[] { OtherPlugin } };

        /// <summary>
        /// The request that Call and CloudApiCall take: the route to proxy, its body as a JSON
        /// string, and CallSettings with the correlation id the cloud call must carry and a
        /// 10-second timeout.
        /// </summary>
        private static JObject ProxyRequest(Guid correlationId, string body) => new JObject
        {
            ["Route"] = "Sync/NotifyEntityChanged", ["Body"] = body, ["CallSettings"] = new JObject { ["CorrelationId"] = correlationId, ["Timeout"] = "00:00:10" }
        };

        /// <summary>
        /// Creates an order on the first table with one guest and one unit of the first product,
        /// submits it with the default credentials and returns the order as saved.
        /// </summary>
        private IOrder TableOrder()
        {
            var operations = path.Front.Operations;
            var session = operations.CreateEditSession();
            var order = session.CreateOrder(new[] { path.Front.Restaurant.Sections.SelectMany(s => s.Tables).First() }, null, false, null);
            session.AddOrderProductItem(Guid.NewGuid(), 1m, path.Front.Restaurant.Products.First(), order, session.AddOrderGuest(null, order), null, OrderItemCourse.First, null);
            return operations.SubmitChanges(session, operations.GetDefaultCredentials()).Get(order);
        }

        // Changes what the cloud hands out, waits until the plug-in has shaken hands on it, and changes it back the same way.
        private void WithCloud(Action<CloudOptions> change, Action<CloudOptions> restore, Action test)
        {
            // The change comes before Handshakes, so the handshakes waited for are answered under
            // it. The finally block restores the options even when the test fails, since later
            // tests share path.Cloud.
            change(path.Cloud.Options);
            try
            {
                Handshakes();
                test();
            }
            finally
            {
                restore(path.Cloud.Options);
                Handshakes();
            }
        }

        private void Handshakes()
        {
            // Each wait asks for a handshake later than the one before, so at least one full
            // handshake falls after the call, not only one already under way; the 500 ms pause
            // then lets the plug-in act on the last answer.
            var since = DateTime.UtcNow;
            for (var i = 0; i < 2; i++)
                since = path.Cloud.WaitFor(r => r.Route == TransportServiceClient.HandshakeFrontRoute && r.Time > since, WholePath.Timeout).Time;
            Thread.Sleep(500);
        }


        #endregion
    }
}
