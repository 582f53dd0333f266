using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Transport;
using Cloud;
using TheFront = FrontHost.Front;
using Xunit;

namespace Brarovo.Front.Api.Transport.Tests
{
    /// <summary>
    ///     The whole path, as the README runs it: the Cloud stand-in on the local RabbitMQ, FrontHost's in-memory Front
    ///     and the plug-in constructed by it. The plug-in's singletons allow one plug-in per test process.
    /// </summary>
    public sealed class WholePath : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(40);

        public WholePath()
        {
            // A fresh directory per fixture means the logs folder holds only this run's file,
            // which Single below requires.
            DataDirectory = Path.Combine(Path.GetTempPath(), "brarovo-tests-" + Guid.NewGuid().ToString("N"));
            Cloud = new CloudService(new CloudOptions { HandshakeInterval = TimeSpan.FromSeconds(2) }, TextWriter.Null);
            Cloud.Start();
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Front = TheFront.Start(Path.Combine(baseDirectory, "restaurant.json"), DataDirectory);
            Plugin = Front.LoadPlugin(typeof(TransportPlugin).Assembly.Location);
            // Tests start only after the plug-in's first handshake reaches the cloud; the 2-second
            // handshake interval keeps this well inside the 40-second timeout.
            Cloud.WaitFor(r => r.Route == "Transport/HandshakeFront", Timeout);
        }

        public string DataDirectory { get; }
        public CloudService Cloud { get; }
        public TheFront Front { get; }
        public IFrontPlugin Plugin { get; }

        /// <summary>Sends a command as the cloud does and waits for the status the plug-in reports for it.</summary>
        public Received Command(string route, string json)
        {
            var correlationId = Cloud.Publish(route, json);
            // Matching the correlation id ignores statuses reported for other commands.
            return Cloud.WaitFor(r => r.CorrelationId == correlationId && r.Route.StartsWith("Commands/") && r.Route.EndsWith("CommandStatus"), Timeout);
        }

        public string LogText()
        {
            var logs = Directory.GetFiles(Path.Combine(DataDirectory, "logs"));
            // ReadWrite sharing allows opening a file that another handle may be writing.
            using (var stream = new FileStream(logs.Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>Reads until the value read is done, failing the test past <see cref="Timeout"/>.</summary>
        public static T Until<T>(Func<T> read, Func<T, bool> done)
        {
            var watch = Stopwatch.StartNew();
            T last;
            // Each pass reads before checking the clock, so a value reached on the last read still
            // passes, and a failure reports the latest value.
            while (!done(last = read()))
            {
                if (watch.Elapsed > Timeout)
                    Assert.Fail("Not reached in time; last seen: " + last);
                Thread.Sleep(200);
            }

            return last;
        }

        /// <summary>Runs a rabbitmqctl command, e.g. stop_app / start_app.</summary>
        public static void Rabbit(string command)
        {
            using (var process = Process.Start(new ProcessStartInfo("rabbitmqctl", "-q " + command) { UseShellExecute = false }))
                process.WaitForExit();
        }

        public static void Succeeded(Received status) => Assert.True(status.Body.Contains("SuccessCommandStatus"), status.Body);

        public void Dispose()
        {
            Front.Dispose();
            Cloud.Dispose();
        }
    }

    /// <summary>
    /// One shared WholePath serves every test in this collection.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class WholePathCollection : ICollectionFixture<WholePath>
    {
        public const string Name = "Whole path";
    }
}
