// Stand-in for the cloud transport service: the console program (serve, or send one command to the plug-in's queue).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using iikoTransport.TransportService.Contracts;

namespace Cloud
{
    internal static class Program
    {
        private const string Usage =
            "Usage: Cloud.exe [--exchange <FrontExchangeOptions, e.g. EnableUseHttp,ReceiveIncomingMessages>] [--prefix <http prefix>]\n" +
            "         [--allow <route or module>=<plug-in module ids, e.g. Sync=2,3>]... [--bug-reports (hands out a Sentry address)]\n" +
            "         serves the cloud API and the front's queues until \"quit\", end of input or Ctrl+C;\n" +
            "         input lines \"send <route> <jsonFile> [correlationId]\" send a command to the plug-in, \"exchange on|off\" enables or disables it.\n" +
            "       Cloud.exe send <route> <jsonFile> [correlationId] [<header>=<value>]...   sends one command into the plug-in's queue and exits.";

        private static int Main(string[] args)
        {
            var options = new CloudOptions();
            var rest = new List<string>();
            try
            {
                for (var i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--exchange" && i + 1 < args.Length)
                        options.ExchangeOptions = (FrontExchangeOptions)Enum.Parse(typeof(FrontExchangeOptions), args[++i]);
                    else if (args[i] == "--prefix" && i + 1 < args.Length)
                        options.HttpPrefix = args[++i];
                    else if (args[i] == "--bug-reports")
                        options.BugReportsDisabled = false;
                    else if (args[i] == "--allow" && i + 1 < args.Length)
                    {
                        var allowed = args[++i].Split('=');
                        (options.AllowedRequestModules = options.AllowedRequestModules ?? new Dictionary<string, int[]>())[allowed[0]] = allowed[1].Split(',').Select(int.Parse).ToArray();
                    }
                    else
                        rest.Add(args[i]);
                }

                if (rest.Count > 0 && rest[0] == "send")
                {
                    if (rest.Count < 3)
                        throw new ArgumentException(Usage);
                    var headers = rest.Skip(3).Where(word => word.Contains('=')).ToDictionary(word => word.Split('=')[0], word => word.Substring(word.IndexOf('=') + 1));
                    var id = CloudService.Send(options, rest[1], File.ReadAllText(rest[2]), rest.Count > 3 && !rest[3].Contains('=') ? Guid.Parse(rest[3]) : (Guid?)null, headers);
                    Console.WriteLine($"SENT {rest[1]} {id} to {CloudQueues.In}");
                    return 0;
                }

                if (rest.Count > 0 && rest[0] != "serve")
                    throw new ArgumentException(Usage);
                Serve(options);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static void Serve(CloudOptions options)
        {
            using (var cloud = new CloudService(options, Console.Out))
            {
                cloud.Start();
                Console.WriteLine($"Cloud serves {options.HttpPrefix}; RabbitMQ {options.RabbitHost}: commands to {CloudQueues.In}, " +
                                  $"consuming {string.Join(", ", CloudQueues.Consumed)}; exchange options {options.ExchangeOptions}.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                        Execute(cloud, line.Trim());
                    stop.Set();
                }) { IsBackground = true }.Start();
                stop.Wait();
                Console.WriteLine("Cloud stops.");
            }
        }

        private static void Execute(CloudService cloud, string line)
        {
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            try
            {
                if (words[0] == "exchange" && words.Length == 2 && (words[1] == "on" || words[1] == "off"))
                {
                    cloud.Options.ExchangeDisabled = words[1] == "off";
                    Console.WriteLine($"Exchange {words[1]} from the next handshake.");
                    return;
                }
                if (words[0] != "send" || words.Length < 3)
                    throw new ArgumentException("Commands: send <route> <jsonFile> [correlationId], exchange on|off, quit.");
                cloud.Publish(words[1], File.ReadAllText(words[2]), words.Length > 3 ? Guid.Parse(words[3]) : (Guid?)null);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }
    }
}
