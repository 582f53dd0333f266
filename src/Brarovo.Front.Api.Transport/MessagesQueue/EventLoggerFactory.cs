/*
 * Builds EventLogger instances that share one structured log and stamp each with the terminal
 * group name and id, read from PluginContextEx.Config on every call, so that configuration must be
 * loaded before any Create. The overloads taking only a host and correlation id pass the literal
 * "iikoFront" instead of an area and event name. A call that omits disposeHandler passes null for
 * it; with four or two arguments, C# overload resolution picks the overload that has no optional
 * parameter, which also passes null.
 */
using System;
using iikoTransport.Logging;
using iikoTransport.Logging.Events;
using Brarovo.Front.Api.Transport.Infrastructure;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    public class EventLoggerFactory : IEventLoggerFactory
    {
        private readonly IStructuredLog structuredLog;

        public EventLoggerFactory(IStructuredLog structuredLog)
        {
            this.structuredLog = structuredLog;
        }

        public EventLogger Create(
            string area, 
            string eventName, 
            string requestHost, 
            Guid correlationId)
        {
            return new EventLogger(structuredLog,
                PluginContextEx.Config.TerminalGroup.Name, PluginContextEx.Config.TerminalGroup.Id,
                area, eventName, requestHost, correlationId, null);
        }

        public EventLogger Create(string requestHost, Guid correlationId)
        {
            return new EventLogger(structuredLog,
                PluginContextEx.Config.TerminalGroup.Name, PluginContextEx.Config.TerminalGroup.Id,
                "iikoFront", requestHost, correlationId, null);
        }

        public EventLogger Create(string area, string eventName, string requestHost, Guid correlationId, Action<long> disposeHandler = null)
        {
            return new EventLogger(structuredLog,
                PluginContextEx.Config.TerminalGroup.Name, PluginContextEx.Config.TerminalGroup.Id,
                area, eventName, requestHost, correlationId, disposeHandler);
        }

        public EventLogger Create(string requestHost, Guid correlationId, Action<long> disposeHandler = null)
        {
            return new EventLogger(structuredLog,
                PluginContextEx.Config.TerminalGroup.Name, PluginContextEx.Config.TerminalGroup.Id,
                "iikoFront", requestHost, correlationId, disposeHandler);
        }
    }
}
