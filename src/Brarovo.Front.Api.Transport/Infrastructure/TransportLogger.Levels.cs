/*
 * Warn writes only while LogLevel is Debug, Info or Warning and is dropped at any other level;
 * both Error overloads write to the plugin log at every level.
 */
using System;
using iikoTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public sealed partial class TransportLogger
    {
        public void Warn(string message)
        {
            if (LogLevel.In(LogLevel.Debug, LogLevel.Info, LogLevel.Warning))
            {
                PluginContext.Log.Warn(message);
            }
        }

        public void Error(string message)
        {
            PluginContext.Log.Error(message);
        }

        public void Error(string message, Exception exc)
        {
            PluginContext.Log.Error(message, exc);
        }
    }
}
