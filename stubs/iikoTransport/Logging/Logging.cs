// Stand-in for the cloud transport's logging library: log interfaces and the per-message event logger.
using System;
using System.Diagnostics;

namespace iikoTransport.Logging
{
    public interface ILog
    {
        void Debug(string message);

        void Info(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exc);
    }

    // A log with structured messages; it is a log too (implementers such as the plug-in's TransportLogger reach the ILog-taking
    // members through it).
    public interface IStructuredLog : ILog
    {
        void DebugStructured(string message, params object[] values);
    }
}

namespace iikoTransport.Logging.Events
{
    public interface IEventLoggerFactory
    {
        EventLogger Create(string area, string eventName, string requestHost, Guid correlationId, Action<long> disposeHandler = null);

        EventLogger Create(string requestHost, Guid correlationId, Action<long> disposeHandler = null);
    }

    // Logs one handled event (an incoming message) with its context; on Dispose logs the elapsed time and hands it to disposeHandler.
    public sealed class EventLogger : IDisposable
    {
        private readonly IStructuredLog log;
        private readonly Action<long> disposeHandler;
        private readonly string context;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private bool disposed;

        public EventLogger(IStructuredLog log, string terminalGroupName, Guid terminalGroupId, string area, string eventName,
            string requestHost, Guid correlationId, Action<long> disposeHandler)
        {
            this.log = log ?? throw new ArgumentNullException(nameof(log));
            this.disposeHandler = disposeHandler;
            context = $"{terminalGroupName} ({terminalGroupId}) {area}{(eventName == null ? null : "/" + eventName)} from {requestHost} [{correlationId}]";
        }

        public EventLogger(IStructuredLog log, string terminalGroupName, Guid terminalGroupId, string area,
            string requestHost, Guid correlationId, Action<long> disposeHandler)
            : this(log, terminalGroupName, terminalGroupId, area, null, requestHost, correlationId, disposeHandler)
        {
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            stopwatch.Stop();
            log.DebugStructured("{Context} handled in {ElapsedMs} ms", context, stopwatch.ElapsedMilliseconds);
            disposeHandler?.Invoke(stopwatch.ElapsedMilliseconds);
        }
    }
}
