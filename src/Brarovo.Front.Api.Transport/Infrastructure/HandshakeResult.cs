/*
 * Immutable handshake outcome: the interval before the next handshake and the settings that come
 * with it. Everything is set once in the constructor. Only two values are changed on the way in:
 * the interval is clamped to configured bounds, and the module map is rebuilt with
 * case-insensitive keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using iikoTransport.TransportService.Contracts;
using iikoTransport.TransportService.Contracts.SyncSystem;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class HandshakeResult
    {
        public HandshakeResult(
            TimeSpan handshakeInterval,
            LogLevel logLevel,
            EventSubscription<FrontSyncEntityType>[] eventSubscriptions = null,
            Guid? organizationId = null,
            RabbitMqCredentials credentials = null,
            FrontExchangeOptions exchangeOptions = FrontExchangeOptions.None,
            string transportServerUri = null,
            IDictionary<string, int[]> allowedRequestModules = null,
            FrontUpdateParams updateParams = null,
            bool success = false)
        {
            // The value is clamped to the configured range. With a minimum of 1 minute and a
            // maximum of 30, 0 becomes 1 minute, 45 becomes 30 and 10 stays 10.
            HandshakeInterval = handshakeInterval < PluginContextEx.Config.MinHandshakeInterval
                ? PluginContextEx.Config.MinHandshakeInterval
                : handshakeInterval > PluginContextEx.Config.MaxHandshakeInterval
                    ? PluginContextEx.Config.MaxHandshakeInterval
                    : handshakeInterval;
            LogLevel = logLevel;
            EventSubscriptions = eventSubscriptions;
            OrganizationId = organizationId;
            Credentials = credentials;
            ExchangeOptions = exchangeOptions;
            TransportServerUri = transportServerUri;
            // Copies into a dictionary whose keys ignore case, so "Orders" and "orders" match.
            // Keys that differ only in case make ToDictionary throw. A null input gives an empty
            // dictionary, so readers need no null check.
            AllowedRequestModules = allowedRequestModules?.ToDictionary(
                                        allowedModules => allowedModules.Key,
                                        allowedModules => allowedModules.Value,
                                        StringComparer.OrdinalIgnoreCase) ??
                                    new Dictionary<string, int[]>();
            UpdateParams = updateParams;
            // Defaults to false unless the caller passes true.
            Success = success;
        }

        public TimeSpan HandshakeInterval { get; }

        public LogLevel LogLevel { get; }

        public EventSubscription<FrontSyncEntityType>[] EventSubscriptions { get; }

        public Guid? OrganizationId { get; }

        public RabbitMqCredentials Credentials { get; }

        public FrontExchangeOptions ExchangeOptions { get; }

        public string TransportServerUri { get; }
        
        public IDictionary<string, int[]> AllowedRequestModules { get; }

        public FrontUpdateParams UpdateParams { get; }
        
        public bool Success { get; }
    }
}
