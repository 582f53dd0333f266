using System;
using System.IO;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Properties;

namespace Brarovo.Front.Api.Transport.Config {
    /// <summary>
    /// Настройки транспорта. Значения по умолчанию берутся из <see cref="Settings"/>,
    /// значения, установленные во время работы, хранятся в файле в каталоге данных плагина.
    /// </summary>
    public sealed class TransportConfig : ITransportConfig {
        private const string FileName = "TransportConfig.xml";
        private const string DefaultTransportServiceUri = "http://127.0.0.1:8080/";
        private const string DefaultBugReportUrl = "http://127.0.0.1:8080/crash.php";

        private readonly object syncRoot = new object();
        private XElement values;
        private string filePath;

        public static TransportConfig Instance { get; } = new TransportConfig();

        private TransportConfig() {
        }

        public bool PluginEnabled => PluginContext.Operations.GetTransportSettings().Enabled;

        public TimeSpan DefaultHandshakeInterval => TimeSpan.FromSeconds(30);

        public TimeSpan MinHandshakeInterval => TimeSpan.FromSeconds(5);

        public TimeSpan MaxHandshakeInterval => TimeSpan.FromMinutes(int.Parse(Settings.Default.HandshakeMaxIntervalMinutes));

        public int ReconnectHandshakeCount => 100;

        public ITerminalsGroup TerminalGroup => PluginContext.Operations.GetHostTerminalsGroup();

        public IConception Conception => PluginContext.Operations.TryGetHostConception();

        public int ConnectionTimeoutMs => Settings.Default.ConnectionTimeoutMs;

        public TimeSpan NetworkRecoveryInterval => TimeSpan.FromMilliseconds(Settings.Default.NetworkRecoveryIntervalMs);

        public bool UseBackgroundThreadsForIo => Settings.Default.UseBackgroundThreadsForIo;

        public TimeSpan SmsTimeToLive => TimeSpan.FromMinutes(Settings.Default.SmsExpirationMessageMinutes);

        public TimeSpan BugReportNotifierForSpecifyExceptionIntervalMinutes =>
            TimeSpan.FromMinutes(Settings.Default.BugReportNotifierForSpecifyExceptionIntervalMinutes);

        public int MessagesDbMaxSizeMb => Settings.Default.MessagesDbMaxSizeMb;

        public string BugReportUrl => Get(nameof(BugReportUrl)) ?? DefaultBugReportUrl;

        public string TransportServiceUri => Get(nameof(TransportServiceUri)) ?? DefaultTransportServiceUri;

        public string Fingerprints => Get(nameof(Fingerprints)) ?? Settings.Default.Fingerprints;

        public int MaxRmqMessageSizeBytes => Settings.Default.MaxRmqMessageSizeBytes;

        public int MaxLoggingMessageBodyLength => Settings.Default.MaxLoggingMessageBodyLength;

        public string BugReporterUrl => Get(nameof(BugReporterUrl)) ?? Settings.Default.BugReporterUrl;

        public string OrganizationId => Get(nameof(OrganizationId)) ?? Settings.Default.OrganizationId;

        public void SetTransportServiceUri(string transportServiceUri) => Set(nameof(TransportServiceUri), transportServiceUri);

        public void SetFingerprints(string fingerprints) => Set(nameof(Fingerprints), fingerprints);

        public void SetBugReportUrl(string url) => Set(nameof(BugReporterUrl), url);

        public void SetOrganizationId(string organizationId) => Set(nameof(OrganizationId), organizationId);

        private string Get(string name) {
            lock (syncRoot)
                return Load().Element(name)?.Value;
        }

        private void Set(string name, string value) {
            lock (syncRoot) {
                var root = Load();
                if (root.Element(name)?.Value == value)
                    return;
                root.SetElementValue(name, value);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                root.Save(filePath);
            }
        }

        private XElement Load() {
            if (values != null)
                return values;
            filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), FileName);
            try {
                values = File.Exists(filePath) ? XElement.Load(filePath) : new XElement(nameof(TransportConfig));
            } catch (Exception e) {
                PluginContextEx.Log.Warn($"Cannot read transport config '{filePath}', defaults are used: {e.Message}");
                values = new XElement(nameof(TransportConfig));
            }
            return values;
        }
    }
}
