/*
 * Runs the transport plug-in against a front, a stub cloud and a message broker shared through the
 * WholePath collection fixture, and checks its start-up behaviour. The tests cover the handshake,
 * version logging, a round trip for a command and its status, and rejection of an unknown route.
 * They also check that outgoing messages are held while the broker is stopped and sent once it is
 * back. A separate FrontHost process checks clean disposal on quit. Polling goes through
 * WholePath.Until, and each test sees the fixture state the earlier tests left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Brarovo.Front.Localization.Resources;
using Xunit;

namespace Brarovo.Front.Api.Transport.Tests
{
    [Collection(WholePathCollection.Name)]
    public sealed class StartTests
    {
        private readonly WholePath path;

        public StartTests(WholePath path) => this.path = path;

        [Fact]
        public void ShakesHandsConnectsAndShowsItOnTheMenuButton()
        {
            // The lambda clicks the plug-in button again on every poll and reads the newest front
            // message, until a handshake success message appears.
            WholePath.Until(() =>
            {
                path.Front.ClickPluginButton(TransportLocalResources.TransportButton);
                return path.Front.Messages.Last().Text;
            }, text => text.Contains("Handshake was successful"));
        }

        [Fact]
        public void LogsItsVersion()
        {
            WholePath.Until(path.LogText, log => log.Contains("Plugin [") && log.Contains("Api [Brarovo.Front.Api.V9Preview3] version"));
        }

        [Fact]
        public void CarriesOutTextNotificationAndReportsItsStatus()
        {
            // Command publishes the route and returns the status reply that the plug-in sends back
            // for it.
            var status = path.Command("Notifications/Text", "{\"LogLevel\":1,\"Text\":\"Hello from the cloud\"}");

            Assert.Equal("Commands/ChangeCommandStatus", status.Route);
            Assert.Contains("SuccessCommandStatus", status.Body);
            Assert.Contains("Hello from the cloud", path.LogText());
        }

        [Fact]
        public void RejectsARouteItDoesNotKnow()
        {
            // Published without waiting for a reply, so the only evidence of rejection is the log
            // line.
            path.Cloud.Publish("Orders/NoSuchCommand", "{}");

            WholePath.Until(path.LogText, log => log.Contains("Route \"Orders/NoSuchCommand\" is not supported."));
        }

        [Fact]
        public void KeepsOutgoingMessagesWhileRabbitMqIsDownAndSendsThemOnceItIsBack()
        {
            const string scheduled = "Route: Products/UpdateStopLists.";
            var product = path.Front.Restaurant.Products.First();
            // Waits for an earlier stop-list upload so the exchange is known to be running before
            // the broker is stopped.
            path.Cloud.WaitFor(r => r.Route == "Products/UpdateStopLists", WholePath.Timeout);
            WholePath.Rabbit("stop_app");
            try
            {
                path.Front.Operations.SetStopListProductRemainingAmount(product, null, 7m, path.Front.Operations.GetDefaultCredentials());
                // Waits until the log holds more than one scheduling line for this route.
                WholePath.Until(path.LogText, log => log.Split('\n').Count(l => l.Contains("Schedule new message") && l.Contains(scheduled)) > 1);
                Assert.True(File.Exists(Path.Combine(path.DataDirectory, "Messages.sdf")));
                // Allows a second for any send to slip out before asserting that the 7.0 update
                // has not reached the cloud.
                Thread.Sleep(1000);
                Assert.DoesNotContain(path.Cloud.Received, r => r.Route == "Products/UpdateStopLists" && r.Body.Contains("7.0"));
            }
            finally
            {
                // The broker is restarted in finally so that later tests in the shared collection
                // are not left without it.
                WholePath.Rabbit("start_app");
            }

            // The held message must arrive once the broker is back; 90 seconds allows for
            // reconnection.
            path.Cloud.WaitFor(r => r.Route == "Products/UpdateStopLists" && r.Body.Contains("7.0"), TimeSpan.FromSeconds(90));
        }

        [Fact]
        public void FrontHostDisposesThePluginOnQuit()
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(directory, "FrontHost.exe")}\" \"{typeof(TransportPlugin).Assembly.Location}\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // The "-quit" suffix gives this second host its own data directory, apart from the
            // fixture's.
            start.EnvironmentVariables["FRONTHOST_DATA"] = path.DataDirectory + "-quit";
            using (var process = Process.Start(start))
            {
                var output = new StringBuilder();
                process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                // Once started, sessions changed just before quitting: their messages are still being stored while the plug-in is disposed.
                WholePath.Until(() => { lock (output) return output.ToString(); }, text => text.Contains("Exchange with Cloud API is enabled"));
                // Each WriteLine sends two commands through the embedded newline, giving 15
                // open/close pairs whose messages are still being stored when quit arrives.
                for (var i = 0; i < 15; i++)
                    process.StandardInput.WriteLine("session open Anna\nsession close Anna");
                process.StandardInput.WriteLine("quit");
                var exited = process.WaitForExit(60000);
                if (!exited)
                    process.Kill();
                // The process is killed before the assertion, so a hung host does not outlive the
                // test.
                Assert.True(exited);
                // The parameterless WaitForExit also waits for the redirected asynchronous output
                // to drain, so output is complete before it is checked.
                process.WaitForExit();

                Assert.Equal(0, process.ExitCode);
                Assert.Contains("Unloading plug-in Brarovo.Front.Api.Transport.TransportPlugin", output.ToString());
                Assert.DoesNotContain("Exception", output + process.StandardError.ReadToEnd());
            }
        }
    }
}
