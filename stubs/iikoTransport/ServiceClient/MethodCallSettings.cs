// Stand-in for the cloud transport's service client library: call settings, their factory and the call headers.
using System;
using System.Collections.Generic;

namespace iikoTransport.ServiceClient
{
    public sealed class MethodCallSettings
    {
        public MethodCallSettings(Guid correlationId, TimeSpan timeout, DateTime startTime, int attempts)
        {
            CorrelationId = correlationId;
            Timeout = timeout;
            StartTime = startTime;
            Attempts = Math.Max(1, attempts);
            Headers.SetCorrelationId(correlationId.ToString());
        }

        public Guid CorrelationId { get; }

        public TimeSpan Timeout { get; }

        // UTC moment the timeout is counted from.
        public DateTime StartTime { get; }

        // How many times a call is tried when the service cannot be reached.
        public int Attempts { get; }

        // Sent as HTTP request headers.
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public TimeSpan Remaining => StartTime + Timeout - DateTime.UtcNow;
    }

    public interface IMethodCallSettingsFactory
    {
        MethodCallSettings CreateDefault(Guid correlationId);

        MethodCallSettings CreateWithTimeout(Guid correlationId, TimeSpan timeout);

        MethodCallSettings Create(Guid correlationId, TimeSpan timeout, DateTime startTime, int workload = 1, double etaCompletionFraction = 1d);
    }

    public class MethodCallSettingsFactory : IMethodCallSettingsFactory
    {
        private readonly TimeSpan defaultTimeout;
        private readonly int attempts;

        public MethodCallSettingsFactory(TimeSpan defaultTimeout) : this(defaultTimeout, 3)
        {
        }

        public MethodCallSettingsFactory(TimeSpan defaultTimeout, int attempts)
        {
            if (defaultTimeout <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(defaultTimeout));
            this.defaultTimeout = defaultTimeout;
            this.attempts = attempts;
        }

        public MethodCallSettings CreateDefault(Guid correlationId) => CreateWithTimeout(correlationId, defaultTimeout);

        public MethodCallSettings CreateWithTimeout(Guid correlationId, TimeSpan timeout) => Create(correlationId, timeout, DateTime.UtcNow);

        // workload: units of work the call asks of the service; etaCompletionFraction: share of the timeout the service may use
        // (the rest is left for the transfer). Both go to the service as headers TrnWorkload and TrnTimeout (ms).
        public MethodCallSettings Create(Guid correlationId, TimeSpan timeout, DateTime startTime, int workload = 1, double etaCompletionFraction = 1d)
        {
            if (etaCompletionFraction <= 0d || etaCompletionFraction > 1d)
                throw new ArgumentOutOfRangeException(nameof(etaCompletionFraction));
            var settings = new MethodCallSettings(correlationId, timeout, startTime, attempts);
            settings.Headers[CallHeaders.Workload] = workload.ToString();
            settings.Headers[CallHeaders.Timeout] = ((long)(timeout.TotalMilliseconds * etaCompletionFraction)).ToString();
            return settings;
        }
    }

    public static class CallHeaders
    {
        public const string AppType = "TrnAppType";
        public const string AppId = "TrnAppId";
        public const string Password = "TrnPassword";
        public const string CorrelationId = "TrnCorrelationId";
        public const string OrganizationId = "TrnOrganizationId";
        public const string TerminalId = "TrnTerminalId";
        public const string Workload = "TrnWorkload";
        public const string Timeout = "TrnTimeout";

        public static void SetAppType(this IDictionary<string, string> headers, string value) => Set(headers, AppType, value);

        public static void SetAppId(this IDictionary<string, string> headers, string value) => Set(headers, AppId, value);

        public static void SetPassword(this IDictionary<string, string> headers, string value) => Set(headers, Password, value);

        public static void SetCorrelationId(this IDictionary<string, string> headers, string value) => Set(headers, CorrelationId, value);

        public static void SetOrganizationId(this IDictionary<string, string> headers, string value) => Set(headers, OrganizationId, value);

        public static void SetTerminalId(this IDictionary<string, string> headers, string value) => Set(headers, TerminalId, value);

        private static void Set(IDictionary<string, string> headers, string name, string value)
        {
            if (headers == null)
                throw new ArgumentNullException(nameof(headers));
            if (value == null)
                headers.Remove(name);
            else
                headers[name] = value;
        }
    }
}
