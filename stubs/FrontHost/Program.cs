// Stand-in for the Front's executable: starts the restaurant, loads the plug-in and takes console commands until quit.
using System;
using System.IO;
using System.Linq;

namespace FrontHost
{
    internal static partial class Program
    {
        private static readonly object StopSync = new object();
        private static Front front;

        private static int Main(string[] args)
        {
            var ownDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var pluginPath = Path.GetFullPath(args.Length > 0 ? args[0] : DefaultPluginPath(ownDirectory));
            var dataDirectory = Environment.GetEnvironmentVariable("FRONTHOST_DATA") ?? Path.Combine(ownDirectory, "data");
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                Stop();
                Environment.Exit(0);
            };
            try
            {
                front = Front.Start(Path.Combine(ownDirectory, "restaurant.json"), dataDirectory);
                front.LoadPlugin(pluginPath);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"FrontHost cannot start the plug-in {pluginPath}: {e}");
                Stop();
                return 1;
            }
            Console.WriteLine("FrontHost is running. Commands: status, quit.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var command = line.Trim();
                switch (command.ToLowerInvariant())
                {
                    case "":
                        break;
                    case "quit":
                    case "exit":
                        Stop();
                        return 0;
                    case "status":
                        ShowStatus();
                        break;
                    case var _ when TablesCommand(front, command):
                        break;
                    case var _ when PluginsCommand(front, command):
                        break;
                    case var _ when DeliverySmsCommand(front, command):
                        break;
                    case var _ when DeliveryEditCommand(front, command):
                        break;
                    case var _ when KitchenAndRidesCommand(front, command):
                        break;
                    case var _ when CourierCommand(front, command):
                        break;
                    case var _ when DeliveryFieldsCommand(front, command):
                        break;
                    default:
                        Console.WriteLine($"Unknown command '{command}'. Commands: status, quit.");
                        break;
                }
            }
            Stop();
            return 0;
        }

        // The plug-in built beside this program: <repo>/src/Brarovo.Front.Api.Transport/<same bin/config/framework folders as ours>.
        private static string DefaultPluginPath(string ownDirectory)
        {
            var framework = new DirectoryInfo(ownDirectory);
            var configuration = framework.Parent;
            var bin = configuration.Parent;
            return Path.Combine(bin.Parent.Parent.Parent.FullName, "src", "Brarovo.Front.Api.Transport", bin.Name, configuration.Name, framework.Name,
                "Brarovo.Front.Api.Transport.dll");
        }

        // The plug-in shows its status when its menu button is pressed; press each one and print what it showed.
        private static void ShowStatus()
        {
            foreach (var caption in front.PluginButtons)
            {
                var before = front.Messages.Count;
                front.ClickPluginButton(caption);
                var shown = front.Messages.Skip(before).ToList();
                Console.WriteLine(shown.Count == 0 ? $"[{caption}] (nothing shown)" : string.Join(Environment.NewLine, shown.Select(m => $"[{caption}] {m}")));
            }
            if (front.PluginButtons.Count == 0)
                Console.WriteLine("The plug-in has no menu button.");
        }

        private static void Stop()
        {
            lock (StopSync)
            {
                front?.Dispose();
                front = null;
            }
        }
    }
}
