/*
 * A single shared settings object for the transport. Each property is read again on every access,
 * from the application settings, from the host's plugin operations, or as a fixed interval. The
 * Set* methods write one string setting by key and save it, so a later read of the matching
 * property returns the new value.
 */
using System;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Transport.Properties;

namespace Brarovo.Front.Api.Transport.Config {
    /// <summary>
    /// Настройки транспорта. Значения берутся из <see cref="Settings"/>,
    /// значения, установленные во время работы, сохраняются в пользовательских настройках.
    /// </summary>
    public sealed class TransportConfig : ITransportConfig {
        private readonly object syncRoot = new object();

        public static TransportConfig Instance { get; } = new TransportConfig();

        private TransportConfig() {
        }

        public bool PluginEnabled => PluginContext.Operations.GetTransportSettings().Enabled;

        public TimeSpan DefaultHandshakeInterval => TimeSpan.FromSeconds(30);

        public TimeSpan MinHandshakeInterval => TimeSpan.FromSeconds(5);

        /// <summary>
        /// Parsed on every read from a string setting holding whole minutes, so "10" gives 10
        /// minutes; text that is not an integer throws FormatException here.
        /// </summary>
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

        public string BugReportUrl => Settings.Default.BugReportUrl;

        public string TransportServiceUri => Settings.Default.TransportServiceUri;

        public string Fingerprints => Settings.Default.Fingerprints;

        public int MaxRmqMessageSizeBytes => Settings.Default.MaxRmqMessageSizeBytes;

        public int MaxLoggingMessageBodyLength => Settings.Default.MaxLoggingMessageBodyLength;

        public string BugReporterUrl => Settings.Default.BugReporterUrl;

        public string OrganizationId => Settings.Default.OrganizationId;

        public void SetTransportServiceUri(string transportServiceUri) => Set(nameof(TransportServiceUri), transportServiceUri);

        public void SetFingerprints(string fingerprints) => Set(nameof(Fingerprints), fingerprints);

        /// <summary>
        /// Writes the BugReporterUrl key, which the BugReporterUrl property reads; BugReportUrl is
        /// not changed by this method.
        /// </summary>
        public void SetBugReportUrl(string url) => Set(nameof(BugReporterUrl), url);

        public void SetOrganizationId(string organizationId) => Set(nameof(OrganizationId), organizationId);

        private void Set(string name, string value) {
            lock (syncRoot) {
                // The cast needs the setting to be string-typed. An equal value returns before
                // Save, so an unchanged value causes no write, and the lock keeps concurrent
                // setters from interleaving their check, assignment and save.
                if ((string)Settings.Default[name] == value)
                    return;
                Settings.Default[name] = value;
                Settings.Default.Save();
            }
        }
    }
}
