/*
 * Static access point to the plugin's shared singletons and its version: status, logger, bug
 * report notifier, config, order notifier, troubleshooter client and tables cache.
 */
using Brarovo.Front.Api.Transport.Infrastructure.BugReport;
using Brarovo.Front.Api.Transport.Reserves;
using Brarovo.Front.Api.Transport.TroubleShooterService;

using static Brarovo.Front.Api.Transport.Infrastructure.BugReportNotifier;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public static class PluginContextEx
    {
        /// <summary>
        /// The first access to any member runs every initializer here, which creates PluginStatus
        /// and adds its button to the plugins menu.
        /// </summary>
        public static PluginStatus Status { get; } = PluginStatus.Instance;
        public static TransportLogger Log { get; } = TransportLogger.Instance;
        public static BugReportNotifier BugReportNotifier { get; } = Instance;
        public static Config.ITransportConfig Config { get; } = Brarovo.Front.Api.Transport.Config.TransportConfig.Instance;
        /// <summary>
        /// Read once from the file version of the assembly that contains this code.
        /// </summary>
        public static string PluginVersion { get; } =
            System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
        public static OrderOperationsNotifier OrderOperationsNotifier { get; } = OrderOperationsNotifier.Instance;
        public static TroubleshooterWcfServiceClient TroubleshooterService { get; } = TroubleshooterClientWrapper.Instance;
        public static TablesInRestaurantSectionsCache TablesInRestaurantSectionsCache { get; } = TablesInRestaurantSectionsCache.Instance;
    }
}
