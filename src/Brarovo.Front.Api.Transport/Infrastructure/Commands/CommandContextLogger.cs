/*
 * Writes log entries for one transport command, prefixing each with its correlation id and route,
 * and starts a stopwatch at construction so callers can report the time elapsed since then.
 */
using System;
using System.Diagnostics;
using iikoTransport.Logging;

namespace Brarovo.Front.Api.Transport.Infrastructure.Commands
{
	public class CommandContextLogger
	{
		/// <summary>
		/// Callers must pass a non-blank route: only null is rejected here, while FormatLog throws
		/// for a blank route on every log call.
		/// </summary>
		public CommandContextLogger(string route, Guid correlationId)
		{
			if (route == null) throw new ArgumentNullException(nameof(route));

			Route = route;
			CorrelationId = correlationId;

			StopWatch = Stopwatch.StartNew();
		}

		public string Route { get; }

		public Guid CorrelationId { get; }

		public Stopwatch StopWatch { get; }

		public void Info(string message)
		{
			if (string.IsNullOrWhiteSpace(message)) throw new ArgumentNullException(nameof(message));
			PluginContextEx.Log.Info(FormatLog(message, Route, CorrelationId));
		}

		public void Warn(string message)
		{
			if (string.IsNullOrWhiteSpace(message)) throw new ArgumentNullException(nameof(message));
			PluginContextEx.Log.Warn(FormatLog(message, Route, CorrelationId));
		}

		public void Error(string message, Exception exc = null)
		{
			if (string.IsNullOrWhiteSpace(message)) throw new ArgumentNullException(nameof(message));
			if (exc != null)
				PluginContextEx.Log.Error(FormatLog(message, Route, CorrelationId), exc);
			else
				PluginContextEx.Log.Error(FormatLog(message, Route, CorrelationId));
		}

		private string FormatLog(string message, string route, Guid correlationId)
		{
			if (string.IsNullOrWhiteSpace(message)) throw new ArgumentNullException(nameof(message));
			if (string.IsNullOrWhiteSpace(route)) throw new ArgumentNullException(nameof(route));

			// For example, the message "Start processing command." on route Orders/CreateOrder
			// becomes "[CorrelationId: <id>, Route: Orders/CreateOrder] Start processing
			// command.".
			return $"[CorrelationId: {correlationId}, Route: {route}] {message}";
		}
	}
}
