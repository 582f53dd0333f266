// Stand-in for the troubleshooter program: serves its WCF service until "quit", end of input or Ctrl+C.
using System;
using System.Threading;

namespace Troubleshooter
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var dataDirectory = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("FRONTHOST_DATA");
            if (string.IsNullOrEmpty(dataDirectory))
            {
                Console.Error.WriteLine("Usage: Troubleshooter.exe <Front data directory> (or FRONTHOST_DATA); collects <data>/logs/front-*.log.");
                return 1;
            }
            using (var service = new TroubleshooterService(dataDirectory))
            {
                service.Start();
                Console.WriteLine($"Troubleshooter serves {TroubleshooterService.Address}, Front data in {dataDirectory}: collectors {TroubleshooterService.FrontLogsCollector} (logs/front-*.log), {TroubleshooterService.FrontDataCollector} (data files).");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                    {
                    }
                    stop.Set();
                }) { IsBackground = true }.Start();
                stop.Wait();
            }
            return 0;
        }
    }
}
