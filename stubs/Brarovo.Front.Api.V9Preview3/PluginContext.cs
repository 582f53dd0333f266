// Stand-in for the Front API contract: the plug-in's entry points into the Front (context, log, integration, plug-in interface).
using System;

namespace Brarovo.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
    }
}
