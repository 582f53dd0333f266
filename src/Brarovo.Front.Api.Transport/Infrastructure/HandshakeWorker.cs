/*
 * Repeatedly handshakes the front terminal with the Cloud API transport service and keeps the
 * message exchange in line with each answer. Run first resolves the transport server URI and
 * builds a service client. It then loops until cancelled. In each pass, Handshake sends the
 * organization fingerprints and applies side settings from the response. Run uses the resulting
 * HandshakeResult to switch the server URI, rebuild or reconnect the ICloudExchange, raise its
 * events and set the plugin status. The previous result is kept between passes to choose the retry
 * interval and to detect credentials turning on or off, and connection state is pushed to any
 * listener of an external notification.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure.BugReport;
using Brarovo.Front.Api.Transport.Infrastructure.Notifications;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.Common.Contracts;
using iikoTransport.ServiceClient;
using iikoTransport.TransportService.Client;
using iikoTransport.TransportService.Contracts;
using iikoTransport.TransportService.Contracts.Exceptions;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class HandshakeWorker : IDisposable
    {
        private readonly MessagesQueueManager messagesQueueManager;
        private readonly NotifiersService notifiersService;
        private readonly EntitiesToUpdate entitiesToUpdate;
        private readonly IMethodCallSettingsFactory methodCallSettingsFactory;
        private readonly IBugReportService bugReporter;
        /// <summary>
        /// Null until the first non-null handshake result. It is replaced whenever the exchange
        /// options, with SkipAuthentication masked out, differ from those it was built with, which
        /// is why status lines reach it with null-conditional access.
        /// </summary>
        private ICloudExchange cloudExchange;
        /// <summary>
        /// Result of the last handled handshake. It is reset to null when the exchange is rebuilt,
        /// so the new exchange is reconnected as if no credentials were known before. Failed
        /// handshakes that return null leave it unchanged.
        /// </summary>
        private HandshakeResult prevHandshakeResult;
        /// <summary>
        /// Written only by ApplyTransportServerUri. Each handshake's URI is compared against it
        /// case-insensitively, and it is passed to every new exchange.
        /// </summary>
        private string currentTransportServerUri;

        private const string CloudApiConnectionStatusNotificationSubscriptionName = "CloudApiConnectionStatus";
        /// <summary>
        /// One counter shared by Handshake and by every TransportMessageProcessor built in
        /// CreateExchange, so it outlives exchange rebuilds.
        /// </summary>
        private readonly IncomingMessageCounter incomingMessageCounter;

        public event Action<string> TransportServerUriInitialized;
        public event Action<HandshakeResult> HandshakeResultChanged;
        public event Action<bool> HandshakeSuccessChanged;

        public HandshakeWorker(MessagesQueueManager messagesQueueManager, NotifiersService notifiersService, EntitiesToUpdate entitiesToUpdate,
                               IMethodCallSettingsFactory methodCallSettingsFactory, IBugReportService bugReporter)
        {
            this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
            this.notifiersService = notifiersService ?? throw new ArgumentNullException(nameof(notifiersService));
            this.entitiesToUpdate = entitiesToUpdate ?? throw new ArgumentNullException(nameof(entitiesToUpdate));
            this.methodCallSettingsFactory = methodCallSettingsFactory ?? throw new ArgumentNullException(nameof(methodCallSettingsFactory));
            this.bugReporter = bugReporter;
            incomingMessageCounter = new IncomingMessageCounter(methodCallSettingsFactory);
        }

        /// <summary>
        /// Runs until the token is cancelled. The Task.Delay calls throw TaskCanceledException when
        /// cancellation arrives during a wait, so the task then ends cancelled rather than
        /// returning normally.
        /// </summary>
        public async Task Run(CancellationToken cancellationToken)
        {
            SetStatus("Trying to get Cloud API uri.");
            var transportServerUri = await GetTransportServerUri(cancellationToken);
            var transportServiceClient = ApplyTransportServerUri(transportServerUri);
            SetStatus("Trying to connect to Cloud API.");
            while (!cancellationToken.IsCancellationRequested)
            {
                // A null result means no handshake could be made, because there were no
                // fingerprints or an error occurred. A result with Success false means the server
                // has disabled exchange.
                var handshakeResult = await Handshake(transportServiceClient);

                // Raised on every pass, not only when the value changes.
                HandshakeSuccessChanged?.Invoke(handshakeResult != null && handshakeResult.Success);
                if (handshakeResult == null || !handshakeResult.Success)
                    SendCloudApiAliveNotificationIfNeed(CloudApiConnectionStatus.Disabled);
                if (handshakeResult == null)
                {
                    // Failures reuse the interval and log level from the last good result, or fall
                    // back to the configured defaults when there has been none.
                    var handshakeInterval = prevHandshakeResult?.HandshakeInterval ?? PluginContextEx.Config.DefaultHandshakeInterval;
                    var logLevel = prevHandshakeResult?.LogLevel ?? PluginContextEx.Log.LogLevel;
                    SetStatus(
                              $"Handshake failed; {cloudExchange?.ConnectionStatus} [HandshakeInterval: {handshakeInterval}, LogLevel: {logLevel}].",
                              LogLevel.Warning);
                    await Task.Delay(handshakeInterval, cancellationToken);
                    continue;
                }

                // Only successful results carry credentials, so the server's log level is applied
                // only then. A disabled result, which always reports Normal, does not change it.
                if (handshakeResult.Credentials != null)
                    PluginContextEx.Log.LogLevel = handshakeResult.LogLevel;

                var transportServerUriFromHandshake = handshakeResult.TransportServerUri;
                // An empty URI in the response keeps the current one. A different one replaces the
                // client used for later handshakes and is cached in config, while the existing
                // exchange is rebuilt only if the options check below also fails.
                if (!string.IsNullOrWhiteSpace(transportServerUriFromHandshake) &&
                    !string.Equals(currentTransportServerUri, transportServerUriFromHandshake, StringComparison.InvariantCultureIgnoreCase))
                {
                    PluginContextEx.Log.Info("Got new CloudAPI uri: " + transportServerUriFromHandshake);
                    transportServiceClient = ApplyTransportServerUri(transportServerUriFromHandshake);
                    PluginContextEx.Config.SetTransportServiceUri(transportServerUriFromHandshake);
                }

                var exchangeOptions = handshakeResult.ExchangeOptions;
                // SkipAuthentication is masked out both in the comparison and in the exchange
                // being created, so toggling only that flag never rebuilds it. Example: options
                // EnableUseHttp|SkipAuthentication against an exchange built with EnableUseHttp
                // compare equal, and nothing is switched.
                if (cloudExchange == null || cloudExchange.ExchangeOptions != (exchangeOptions & ~FrontExchangeOptions.SkipAuthentication))
                {
                    var from = cloudExchange?.ExchangeOptions.ToString() ?? "none";
                    PluginContextEx.Log.Info($"Switch exchange strategy: {from} -> {exchangeOptions}");
                    cloudExchange?.Dispose(true);
                    cloudExchange = CreateExchange(exchangeOptions & ~FrontExchangeOptions.SkipAuthentication,
                                                   currentTransportServerUri);
                    // With the previous result cleared, ReconnectIfNeed sees no old credentials,
                    // and the status below reports exchange as newly enabled.
                    prevHandshakeResult = null;
                }

                // Called on every pass with the new and the previous credentials. For a disabled
                // result the new credentials are null.
                cloudExchange.ReconnectIfNeed(handshakeResult.Credentials, prevHandshakeResult?.Credentials);
                HandshakeResultChanged?.Invoke(handshakeResult);
                if (handshakeResult.Success)
                    SendCloudApiAliveNotificationIfNeed(CloudApiConnectionStatus.Enabled);
                // The status depends on the credential transition. Null to set means exchange just
                // turned on, and set to null means the server disabled it. Anything else is a
                // routine success, shown at Debug when the exchange is open and at Warning
                // otherwise.
                if (prevHandshakeResult?.Credentials == null && handshakeResult.Credentials != null)
                    SetStatus(
                              $"Exchange with Cloud API is enabled [HandshakeInterval: {handshakeResult.HandshakeInterval}, LogLevel: {handshakeResult.LogLevel}].",
                              LogLevel.Debug);
                else if (prevHandshakeResult?.Credentials != null && handshakeResult.Credentials == null)
                    SetStatus(
                              $"Exchange with Cloud API is disabled [HandshakeInterval: {handshakeResult.HandshakeInterval}, LogLevel: {handshakeResult.LogLevel}].",
                              LogLevel.Warning);
                else
                    SetStatus($"Handshake was successful; {cloudExchange?.ConnectionStatus} [HandshakeInterval: {handshakeResult.HandshakeInterval}, LogLevel: {handshakeResult.LogLevel}].",
                              cloudExchange?.IsOpen == true? LogLevel.Debug : LogLevel.Warning);
                // Stored only after the exchange has been brought in line, so the next pass
                // compares against this result.
                prevHandshakeResult = handshakeResult;
                await Task.Delay(handshakeResult.HandshakeInterval, cancellationToken);
            }
        }

        /// <summary>
        /// Stores the text for the plugin menu button with the given display level, and always logs
        /// it at Info whatever that level is.
        /// </summary>
        private void SetStatus(string status, LogLevel logLevel = LogLevel.Normal)
        {
            if (status == null) throw new ArgumentNullException(nameof(status));
            PluginContextEx.Status.Set(status, logLevel);
            PluginContextEx.Log.Info(status);
        }

        /// <summary>
        /// Sends one handshake and applies the response's side settings before building the result:
        /// HTTP entity sending, bug report parameters, delivery order flags, notification
        /// subscriptions and the incoming message counter. A disabled exchange maps to a result
        /// with Success false. Invalid fingerprints, an unknown external system and every other
        /// exception, including the ArgumentNullException that RabbitMqCredentials throws when a
        /// response field is null, yield null so that Run retries.
        /// </summary>
        private async Task<HandshakeResult> Handshake(ITransportServiceClient transportServiceClient)
        {
            if (transportServiceClient == null) throw new ArgumentNullException(nameof(transportServiceClient));
            try
            {
                var fingerprints = GetFingerprints();
                // Without fingerprints no request is sent, and Run treats the null as a failed
                // handshake.
                if (string.IsNullOrWhiteSpace(fingerprints)) return null;
                PluginContextEx.Log.Debug("Handshake started.");
                // Local UTC offset in whole minutes; for example, UTC+03:00 gives 180 and
                // UTC-05:30 gives -330.
                var timeZone = (int) DateTimeOffset.Now.Offset.TotalMinutes;
                var handshake = new HandshakeRequest(ExternalSystemType.Front, fingerprints, "passFront", PluginContextEx.PluginVersion, timeZone);
                // A new Guid per call gives each handshake its own call settings.
                var methodCallSettings = methodCallSettingsFactory.CreateDefault(Guid.NewGuid());
                var handshakeResponse = await transportServiceClient.HandshakeFront(handshake, methodCallSettings);
                PluginContextEx.Log.Debug("Handshake finished successfully.");
                var exchangeOptions = handshakeResponse.ExchangeOptions;
                entitiesToUpdate.SendOverHttp =
                    exchangeOptions.HasFlag(FrontExchangeOptions.SendEntitiesOverHttp);

                bugReporter.UpdateParams(handshakeResponse.BugReportParams, handshakeResponse.OrganizationId);

                // Compared first so that only an actual change is written and logged.
                if (DeliveryOrdersUpdateInfo.FixFrontExchange != handshakeResponse.FixFrontExchange)
                {
                    DeliveryOrdersUpdateInfo.FixFrontExchange = handshakeResponse.FixFrontExchange;
                    PluginContextEx.Log.Info("FixFrontExchange has changed to " + handshakeResponse.FixFrontExchange);
                }

                // Assigned on every successful handshake, so clearing the flag on the server turns
                // it off again at the next handshake.
                DeliveryOrdersUpdateInfo.SkipExternalOrders = exchangeOptions.HasFlag(FrontExchangeOptions.SkipExternalOrders);
                if (DeliveryOrdersUpdateInfo.SkipExternalOrders)
                    PluginContextEx.Log.Info("External orders are not sending to Cloud Api because SkipExternalOrders enabled.");

                notifiersService.SubscribeOnNotifications(handshakeResponse.EventSubscriptions, handshakeResponse.ReportAliveInterval);
                incomingMessageCounter.HandleHandshake(transportServiceClient, handshakeResponse);

                return new HandshakeResult(
                                           handshakeResponse.HandshakeInterval,
                                           handshakeResponse.LogLevel,
                                           handshakeResponse.EventSubscriptions,
                                           handshakeResponse.OrganizationId,
                                           new RabbitMqCredentials(handshakeResponse.AppId, handshakeResponse.Password,
                                                                   handshakeResponse.RmqNodes, handshakeResponse.QueueIn,
                                                                   handshakeResponse.QueueOut, handshakeResponse.QueueReplyPrefix),
                                           handshakeResponse.ExchangeOptions,
                                           handshakeResponse.TransportServerUri,
                                           handshakeResponse.AllowedRequestModules,
                                           handshakeResponse.UpdateParams,
                                           true);
            }
            catch (ExchangeDisabledException ex)
            {
                PluginContextEx.Log.Warn(ex.Message ?? "ExchangeDisabledException");
                notifiersService.UnsubscribeFromNotifications();
                bugReporter.SendError(ReportErrorCode.HandshakeExchangeDisabled, null);
                // A disabled exchange is still a valid answer. The result carries the server's
                // retry interval, no credentials and Success false, after notification
                // subscriptions were dropped above.
                return new HandshakeResult(ex.HandshakeInterval, LogLevel.Normal, null, null, null, FrontExchangeOptions.None, null, null, null, false);
            }
            catch (InvalidFingerPrintsException ex)
            {
                PluginContextEx.Log.Error(ex.Message ?? "InvalidFingerPrintsException");
                bugReporter.SendError(ReportErrorCode.HandshakeInvalidFingerPrints, null);
                // Returning null lets Run retry at the previous or default interval.
                return null;
            }
            catch (ExternalSystemNotFoundException ex)
            {
                PluginContextEx.Log.Error(ex.Message ?? "ExternalSystemNotFoundException");
                bugReporter.SendError(ReportErrorCode.HandshakeExternalSystemNotFound, null);
                return null;
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Error($"Type od exception: {ex.GetType()}");
                bugReporter.SendError(ReportErrorCode.HandshakeErrorUnknown, ex.GetType());
                return null;
            }
        }

        /// <summary>
        /// Builds the fingerprint string sent in the handshake. It is the organization fingerprint
        /// as lowercase hex, or the copy cached in config when the server instance gives none,
        /// followed by a semicolon and the terminal group id. Example: bytes 0x0A, 0xFF give
        /// "0aff;" followed by the id. Returns null when neither source has a value.
        /// </summary>
        private string GetFingerprints()
        {
            byte[] fingerprints = null;
            string fingerprintOrgData;
            try
            {
                // A fresh value from the server instance is cached in config below, so later calls
                // can fall back to it while the instance is unreachable.
                fingerprints = PluginContext.Operations.GetOrganizationFingerprint();
                if (fingerprints.Length == 0)
                    PluginContextEx.Log.Warn("Got empty organization fingerprints");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Unable to get fingerprints from RMS: " + ex.Message);
            }
            if (fingerprints != null && fingerprints.Length > 0)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < fingerprints.Length; i++)
                {
                    // The format "x2" gives two lowercase hex digits per byte and keeps leading
                    // zeros, so 0x0A becomes "0a".
                    sb.Append(fingerprints[i].ToString("x2"));
                }
                fingerprintOrgData = sb.ToString();
                PluginContextEx.Config.SetFingerprints(fingerprintOrgData);
            }
            else
            {
                var fingerprintsFromConfig = PluginContextEx.Config.Fingerprints;
                if (!string.IsNullOrEmpty(fingerprintsFromConfig))
                {
                    PluginContextEx.Log.Warn("No access to server instance. Using fingerprints from cache: " + fingerprintsFromConfig);
                    fingerprintOrgData = fingerprintsFromConfig;
                }
                else
                {
                    PluginContextEx.Log.Error( "Fingerprints are undefined. Turn on the server instance if it is off.");
                    fingerprintOrgData = null;
                }
            }
            return !string.IsNullOrWhiteSpace(fingerprintOrgData)
                       ? $"{fingerprintOrgData};{PluginContextEx.Config.TerminalGroup.Id}"
                       : null;
        }

        /// <summary>
        /// Polls once a minute until the transport settings or the config cache give a URI. A URI
        /// from the settings is written to config first, so the config value returned at the end is
        /// the one that was found.
        /// </summary>
        private async Task<string> GetTransportServerUri(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var uri = PluginContext.Operations.GetTransportSettings().ServerUri;
                if (!string.IsNullOrEmpty(uri))
                {
                    PluginContextEx.Config.SetTransportServiceUri(uri);
                    PluginContextEx.Log.Info("TransportServiceUri: " + uri);
                    break;
                }

                if (!string.IsNullOrEmpty(PluginContextEx.Config.TransportServiceUri))
                {
                    PluginContextEx.Log.Warn("No access to server instance. Cloud API uri using from cache: " + PluginContextEx.Config.TransportServiceUri);
                    break;
                }
                PluginContextEx.Log.Error( "Cloud API uri is undefined. Turn on the server instance if it is off or set brarovo.proterties setting.");
                await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
            }
            return PluginContextEx.Config.TransportServiceUri;
        }

        /// <summary>
        /// Raises TransportServerUriInitialized, records the URI as current and returns a new
        /// client with its own HttpClient. The worker itself does not store the client; Run holds
        /// the returned one.
        /// </summary>
        private ITransportServiceClient ApplyTransportServerUri(string newUri)
        {
            var transportClientOptions = new TransportServiceClientOptions(newUri);
            TransportServerUriInitialized?.Invoke(newUri);
            currentTransportServerUri = newUri;
            return new TransportServiceClient(new HttpClient(), transportClientOptions, methodCallSettingsFactory,
                                              PluginContextEx.Log, null);
        }

        public void Dispose()
        {
            // Disposes the current exchange if one was ever created. A worker that never got a
            // handshake result has nothing to release here.
            cloudExchange?.Dispose(false);
        }

        private ICloudExchange CreateExchange(FrontExchangeOptions exchangeOptions, string transportServerUri)
        {
            // EnableUseHttp selects the exchange that is also given the transport server URI;
            // otherwise the RMQ-only exchange is built. Either way, a new message processor shares
            // the worker's queue manager and incoming counter.
            ICloudExchange exchange = exchangeOptions.HasFlag(FrontExchangeOptions.EnableUseHttp)
                ? new RmqInHttpOutExchange(new TransportMessageProcessor(messagesQueueManager, incomingMessageCounter),
                                           new EventLoggerFactory(PluginContextEx.Log), exchangeOptions,
                                           transportServerUri)
                : new RmqInRmqOutExchange(new TransportMessageProcessor(messagesQueueManager, incomingMessageCounter), new EventLoggerFactory(PluginContextEx.Log), exchangeOptions);
            // The queue manager sends through the exchange only while it listens, and stopping
            // resets its sender to null.
            exchange.OnStartListening += messagesQueueManager.SetMessageSender;
            exchange.OnStopListening += () => { messagesQueueManager.SetMessageSender(null); };
            return exchange;
        }

        /// <summary>
        /// Invokes the external notification named CloudApiConnectionStatus with the status name,
        /// such as "Enabled" or "Disabled", and only when such a notification is registered. The
        /// work runs on the thread pool with a 3-second timeout. Timeouts and errors, including
        /// SingleOrDefault finding the name more than once, are logged and never thrown.
        /// </summary>
        private static async Task SendCloudApiAliveNotificationIfNeed(CloudApiConnectionStatus connectionStatus)
        {
            try
            {
                const int timeoutInSeconds = 3;
                await Task.Run(() =>
                {
                    var notificationSubscriptionName = PluginContext.Operations
                        .GetAllExternalNotificationsNames()
                        .SingleOrDefault(name => name == CloudApiConnectionStatusNotificationSubscriptionName);

                    if (notificationSubscriptionName == null)
                    {
                        PluginContextEx.Log.Debug("Skip CloudApiConnectionStatus notification invoke due to no notification listeners.");
                        return;
                    }
                    
                    var connectionStatusRawValue = connectionStatus.ToString();
                    PluginContext.Operations.InvokeExternalNotification(CloudApiConnectionStatusNotificationSubscriptionName, connectionStatusRawValue);
                    PluginContext.Log.Info($"CloudApiConnectionStatus notification invoked, connection status - {connectionStatusRawValue}.");
                }).WithTimeout(TimeSpan.FromSeconds(timeoutInSeconds));
            }
            catch (TimeoutException)
            {
                PluginContextEx.Log.Error("Timeout on calling SendCloudApiAliveNotificationIfNeed function");
            }
            catch (Exception e)
            {
                PluginContextEx.Log.Error($"Error on SendCloudApiAliveNotificationIfNeed operation: {e}");
            }
        }
    }
}
