/*
 * Adapts the transport library's logging interfaces to the plugin log. Debug and Info messages
 * that pass the level filter are written with PluginContext.Log.Info. Fatal calls are routed to
 * Error, and structured calls are flattened into one string of template and values. One shared
 * instance is exposed, and its level filter defaults to Info.
 */
using System;
using System.Text;
using iikoTransport.Logging;
using iikoTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public sealed partial class TransportLogger : ILog, IStructuredLog
    {
        public static TransportLogger Instance { get; } = new TransportLogger();
        public LogLevel LogLevel { get; set; } = LogLevel.Info;

        private TransportLogger()
        {
        }

        public void Debug(string message)
        {
            // Debug messages pass only when LogLevel is Debug, and they are still written at the
            // plugin's Info level.
            if (LogLevel.In(LogLevel.Debug))
            {
                PluginContext.Log.Info(message);
            }
        }

        public void DebugStructured(string message, params object[] values)
        {
            Debug(GetMessage(message, values));
        }

        public void Info(string message)
        {
            // Info messages pass when the level is Debug or Info and are dropped at any other
            // level.
            if (LogLevel.In(LogLevel.Debug, LogLevel.Info))
            {
                PluginContext.Log.Info(message);
            }
        }

        public void InfoStructured(string message, params object[] values)
        {
            Info(GetMessage(message, values));
        }

        public void WarnStructured(string message, params object[] values)
        {
            Warn(GetMessage(message, values));
        }

        public void ErrorStructured(string message, params object[] values)
        {
            Error(GetMessage(message, values));
        }

        public void ErrorStructured(string message, Exception exc, params object[] values)
        {
            Error(GetMessage(message, values), exc);
        }

        public void Fatal(string message)
        {
            Error(message);
        }

        public void FatalStructured(string message, params object[] values)
        {
            ErrorStructured(message, values);
        }

        public void Fatal(string message, Exception exc)
        {
            Error(message, exc);
        }

        public void FatalStructured(string message, Exception exc, params object[] values)
        {
            ErrorStructured(message, exc, values);
        }

        /// <summary>
        /// No property scope is kept and the result is null; a using block over it does nothing,
        /// since using accepts null.
        /// </summary>
        public IDisposable TryPushProperty(string key, string value)
        {
            return null;
        }

        /// <summary>
        /// For example, template "Order {Id}" with values 5 and "x" gives "Template:[Order {Id}]
        /// Values:[5][x]". With no values the string ends at "Values:". A null value adds empty
        /// brackets.
        /// </summary>
        private static string GetMessage(string messageTemplate, object[] propertyValues)
        {
            var sb = new StringBuilder();
            sb.Append("Template:[");
            sb.Append(messageTemplate);
            sb.Append("] Values:");
            foreach (var value in propertyValues)
            {
                sb.Append("[");
                sb.Append(value);
                sb.Append("]");
            }

            return sb.ToString();
        }
    }
}
