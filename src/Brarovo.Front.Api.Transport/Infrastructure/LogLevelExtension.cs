/*
 * Adds an In helper that tells whether a log level is one of the given levels, so
 * Warning.In(Warning, Critical) is true.
 */
using System.Linq;
using iikoTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    internal static class LogLevelExtension
    {
        public static bool In(this LogLevel logLevel, params LogLevel[] logLevels)
        {
            return logLevels.Contains(logLevel);
        }
    }
}
