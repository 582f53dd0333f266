/*
 * Logs the terminal group, the API assembly version and the plugin file version once at start,
 * then daily at 00:05 local time until cancelled.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class LogVersionWorker
    {
        public async Task Run(CancellationToken cancellationToken)
        {
            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                LogPluginVersion();

                // Waits until tomorrow at midnight plus ExecutionTime. At 14:00 that is 10h05m; a
                // start at 00:02 waits about 24h03m and skips today's 00:05. Cancellation during
                // the delay throws out of Run instead of reaching the break.
                await Task.Delay(DateTime.Today.AddDays(1) + ExecutionTime - DateTime.Now, cancellationToken);
            }
        }

        /// <summary>
        /// Time of day for the daily log run, as an offset from midnight.
        /// </summary>
        private readonly TimeSpan ExecutionTime = new TimeSpan(0, 5, 0);

        private static void LogPluginVersion()
        {
            var terminalGroup = PluginContextEx.Config.TerminalGroup;
            PluginContextEx.Log.Info($"Cloud API plugin for group {terminalGroup.Name} ({terminalGroup.Id}).");

            var apiAssemblyName = Assembly.GetAssembly(typeof(IFrontPlugin)).GetName();
            PluginContextEx.Log.Info($"Api [{apiAssemblyName.Name}] version [{apiAssemblyName.Version}].");

            var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            PluginContextEx.Log.Info(
                $"Plugin [{versionInfo.ProductName}] version [{versionInfo.ProductVersion}], {versionInfo.Comments} ({versionInfo.OriginalFilename} v{versionInfo.FileVersion}, {versionInfo.FileDescription})");
        }
    }
}
