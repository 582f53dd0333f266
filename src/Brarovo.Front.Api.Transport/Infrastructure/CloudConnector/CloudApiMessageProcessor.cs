/*
 * Accepts routed cloud messages, takes the plugin license and terminal from optional headers, and
 * hands the call to a registered external operation on a thread-pool task. ProcessAsync does the
 * header parsing and terminal lookup synchronously, logs the message as queued and returns a
 * completed task without waiting for the call. CallExternalOperation runs later and logs its own
 * start, completion or error. GetRoutingCallLogMessage gives every log line the same bracketed
 * license, terminal, route and correlation-id layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Transport.Extensions;

namespace Brarovo.Front.Api.Transport.Infrastructure.CloudConnector
{
	public class CloudApiMessageProcessor
	{
		public Task ProcessAsync(string message, string route, int? timeout, Guid correlationId, IDictionary<string, string> headers)
		{
			// Thrown before the try block, so it reaches the caller; header and lookup errors
			// below are only logged.
			if (string.IsNullOrWhiteSpace(route)) throw new ArgumentNullException(nameof(route));

			// Stays 0 when the license header is absent. A failed TryParse also sets it to 0
			// before the throw, so the error log shows PluginLicense: 0.
			var licenseModuleId = 0;
			ITerminal terminal = null;
			try
			{
				if (headers != null && headers.TryGetValue("TrnLicenseModuleId", out var licenseModuleIdText) &&
					!int.TryParse(licenseModuleIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out licenseModuleId))
					throw new InvalidOperationException($"Unable to parse passed LicenseModuleId \"{licenseModuleIdText}\" as valid integer.");

				// A terminal is optional. When the header is present it must parse as a Guid and
				// resolve to a terminal; otherwise the message is logged as a queue error and not
				// dispatched.
				if (headers != null && headers.TryGetValue("TrnTerminalId", out var terminalIdText))
				{
					if (!Guid.TryParse(terminalIdText, out var terminalId))
						throw new InvalidOperationException($"Unable to parse passed TerminalId \"{terminalIdText}\" as valid guid.");
					terminal = PluginContext.Operations.TryGetTerminalById(terminalId);
					if (terminal == null)
						throw new InvalidOperationException($"Terminal not found by TerminalId \"{terminalId}\".");
				}

				var serviceName = GetServiceNameForMethod(licenseModuleId, route);
				if (string.IsNullOrWhiteSpace(serviceName))
				{
					PluginContextEx.Log.Error($"Plugin method is not registered [PluginLicense: {licenseModuleId}, TerminalId: {terminal?.Id}, Route: {route}]");
				}
				else
				{
					var messageOrEmpty = message ?? string.Empty;
					// Not awaited: the external operation runs after ProcessAsync has returned, so
					// its outcome appears only in the logs written by CallExternalOperation.
					Task.Run(() => CallExternalOperation(licenseModuleId, serviceName, route, messageOrEmpty, terminal, correlationId));

					PluginContextEx.Log.Info(GetRoutingCallLogMessage("queued", licenseModuleId, route, terminal, correlationId, message));
				}
			}
			catch (Exception exc)
			{
				PluginContextEx.Log.Error(GetRoutingCallLogMessage("queue error", licenseModuleId, route, terminal, correlationId, message), exc);
			}

			return Task.CompletedTask;
		}

		private string GetServiceNameForMethod(int licenseModuleId, string route)
		{
			// Returns the service name only when the first entry matching both license and route
			// names one of the two accepted cloud services; any other name gives null, and the
			// caller then logs the method as not registered.
			var serviceName = PluginContext.Operations.GetExternalOperations().FirstOrDefault(op => op.Item1 == licenseModuleId && op.Item3 == route).Item2;
			return serviceName == "braratroCloud"
				|| serviceName == "CloudApiIn"
				? serviceName
				: null;
		}

		private void CallExternalOperation(int licenseModuleId, string cloudServiceName, string route, string message, ITerminal terminal, Guid correlationId)
		{
			try
			{
				PluginContextEx.Log.Info(GetRoutingCallLogMessage("started", licenseModuleId, route, terminal, correlationId));
				PluginContext.Operations.CallExternalOperation<string, string>(licenseModuleId, cloudServiceName, route, message ?? string.Empty, terminal);
				PluginContextEx.Log.Info(GetRoutingCallLogMessage("completed", licenseModuleId, route, terminal, correlationId));
			}
			catch (Exception exc)
			{
				PluginContextEx.Log.Error(GetRoutingCallLogMessage("error", licenseModuleId, route, terminal, correlationId), exc);
			}
		}

		private static string GetRoutingCallLogMessage(string logType, int licenseModuleId, string route, ITerminal terminal, Guid correlationId, string message = null)
		{
			var messageBody = string.IsNullOrWhiteSpace(message) ? string.Empty : ", " + message.LogBody();
			return $"Routing call {logType} [PluginLicense: {licenseModuleId}, TerminalId: {terminal?.Id}, "
			   + $"Route: {route}, CorrelationId: {correlationId}{messageBody}]";
		}

		public void Dispose()
		{
		}
	}
}
