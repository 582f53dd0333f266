/*
 * Manages the RabbitMQ connection that receives messages and supplies the sender for outgoing
 * ones. ReconnectIfNeed is called with the current and previous handshake credentials. It restarts
 * listening when the credentials change or the connection is down. After a configured number of
 * successful handshakes, it swaps in a connection that was prepared in the background.
 * StartListening opens or adopts a connection, raises OnStartListening with a new sender, and
 * starts a listener on QueueIn. StopListening clears the current listener and connection, raises
 * OnStopListening, and closes the old ones on a separate thread.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Transport.Extensions;
using iikoTransport.Logging.Events;
using iikoTransport.RabbitMqClient;
using iikoTransport.TransportService.Contracts;
using RabbitMQ.Client;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class RmqInRmqOutExchange : ICloudExchange
    {
        private readonly IMessageProcessor messageProcessor;
        private readonly IEventLoggerFactory eventLoggerFactory;
        /// <summary>
        /// The live connection used by the listener and by the senders; it is null while not
        /// listening.
        /// </summary>
        private RmqConnectionManager rmqConnectionManager;
        /// <summary>
        /// A connection opened ahead of time for a forced reconnect; StartListening adopts it
        /// instead of opening a new one.
        /// </summary>
        private RmqConnectionManager reconnectRmqConnectionManager;
        private IMessageListener rmqListener;
        /// <summary>
        /// Counts handshakes with non-null credentials; ReconnectIfNeed resets it to zero after
        /// each restart that has credentials.
        /// </summary>
        private int successHandshakeCount;

        public event Action<ICloudMessageSender> OnStartListening;
        public event Action OnStopListening;

        public RmqInRmqOutExchange(
            IMessageProcessor messageProcessor,
            IEventLoggerFactory eventLoggerFactory,
            FrontExchangeOptions exchangeOptions)
        {
            this.messageProcessor = messageProcessor;
            this.eventLoggerFactory = eventLoggerFactory;
            ExchangeOptions = exchangeOptions;
        }

        public string ConnectionStatus
        {
            get
            {
                var condition = IsOpen ? "alive" : "lost";
                return $"RMQ connection is {condition}";
            }
        }

        public bool IsOpen => rmqConnectionManager != null && rmqConnectionManager.IsOpen;

        public FrontExchangeOptions ExchangeOptions { get; }

        public void ReconnectIfNeed(RabbitMqCredentials credentials, RabbitMqCredentials prevCredentials)
        {
            if (credentials != null)
            {
                successHandshakeCount++;
            }

            // Preparation starts one handshake before the forced swap. For example, with
            // ReconnectHandshakeCount 10, the background connection starts when the count reaches
            // 9 and the swap happens at 10.
            if (reconnectRmqConnectionManager == null && PluginContextEx.Config.ReconnectHandshakeCount - successHandshakeCount <= 1)
            {
                InitRmqConnectionForForceReconnect(credentials);
            }

            // Missing credentials, a closed connection, or a different app id, password, node list
            // or input queue all count as a change. Node lists are compared as joined strings, so
            // their order matters.
            var isChangedCredentials = prevCredentials == null
                                       || credentials == null
                                       || !IsOpen
                                       || credentials.AppId != prevCredentials.AppId
                                       || credentials.Password != prevCredentials.Password
                                       || string.Join("; ", credentials.RmqNodes) != string.Join("; ", prevCredentials.RmqNodes)
                                       || credentials.QueueIn != prevCredentials.QueueIn;
            // A forced reconnect needs the prepared connection to exist. If its background
            // creation has not finished, the restart waits for a later handshake. If creation
            // failed and left the field null, creation is started again on the next handshake.
            var forceReconnectCondition = reconnectRmqConnectionManager != null
                                          && successHandshakeCount >= PluginContextEx.Config.ReconnectHandshakeCount;
            if (isChangedCredentials || forceReconnectCondition)
            {
                if (successHandshakeCount >= PluginContextEx.Config.ReconnectHandshakeCount)
                {
                    PluginContextEx.Log.Info("Force reconnect.");
                }

                StopListening();
                // The prepared connection was made with the credentials known at that time, so it
                // is discarded when they change.
                if (isChangedCredentials)
                {
                    reconnectRmqConnectionManager?.Dispose();
                    reconnectRmqConnectionManager = null;
                }
                // With null credentials, listening stays stopped and the counter is not reset.
                if (credentials != null)
                {
                    StartListening(credentials);
                    successHandshakeCount = 0;
                }
            }
        }

        /// <summary>
        /// A graceful shutdown goes through StopListening, which raises OnStopListening and closes
        /// the listener and connection on a background thread. Otherwise only the connection is
        /// disposed, at once, and the listener and events are left as they are. Any prepared
        /// reconnect connection is disposed in both cases.
        /// </summary>
        public void Dispose(bool gracefulShutdown)
        {
            if (gracefulShutdown)
            {
                StopListening();
            }
            else
            {
                rmqConnectionManager?.Dispose();
            }
            reconnectRmqConnectionManager?.Dispose();
        }

        /// <summary>
        /// Derived exchanges override this to change how outgoing messages are sent; the base sends
        /// everything over RabbitMQ.
        /// </summary>
        protected virtual ICloudMessageSender CreateMessageSender(RabbitMqCredentials credentials)
        {
            return CreateRmqMessageSender(credentials);
        }

        protected ICloudMessageSender CreateRmqMessageSender(RabbitMqCredentials credentials)
        {
            // Reads rmqConnectionManager at call time, so it must run after StartListening has set
            // it. A null manager gives a sender that is never ready.
            return new RmqCloudMessageSender(rmqConnectionManager, credentials, ExchangeOptions);
        }

        /// <summary>
        /// Builds a connection manager from config and credentials with automatic and topology
        /// recovery turned off, so reconnection happens only through ReconnectIfNeed. It opens the
        /// connection immediately. Any failure is logged and null is returned.
        /// </summary>
        private RmqConnectionManager CreateConnectionManagerWithConnection(RabbitMqCredentials credentials)
        {
            try
            {
                var connectionManager = new RmqConnectionManager(new ConnectionFactory
                {
                    RequestedConnectionTimeout = TimeSpan.FromMilliseconds(PluginContextEx.Config.ConnectionTimeoutMs),
                    NetworkRecoveryInterval = PluginContextEx.Config.NetworkRecoveryInterval,
                    UseBackgroundThreadsForIO = PluginContextEx.Config.UseBackgroundThreadsForIo,
                    AutomaticRecoveryEnabled = false,
                    TopologyRecoveryEnabled = false,
                    DispatchConsumersAsync = true,
                    UserName = credentials.AppId,
                    Password = credentials.Password
                },
                PluginContextEx.Log,
                false,
                credentials.RmqNodes);
                PluginContextEx.Log.Debug($"Create RMQ connection started.");
                connectionManager.GetOrCreateConnection();
                PluginContextEx.Log.Debug($"Create RMQ connection finished successfully.");
                return connectionManager;
            }
            catch (Exception e)
            {
                PluginContextEx.Log.Error($"Connect to RMQ failed.", e);
                return null;
            }
        }

        /// <summary>
        /// The caller does not await this method, so reconnectRmqConnectionManager is set later on
        /// a pool thread, and ReconnectIfNeed looks at it again on each handshake. The wait is
        /// limited to 30 seconds, and a timeout is logged.
        /// </summary>
        private async void InitRmqConnectionForForceReconnect(RabbitMqCredentials credentials)
        {
            try
            {
                await Task.Run(() => reconnectRmqConnectionManager = CreateConnectionManagerWithConnection(credentials))
                    .WithTimeout(TimeSpan.FromSeconds(30));

                PluginContextEx.Log.Info("New connection was created for force reconnect");
            }
            catch (TimeoutException)
            {
                PluginContextEx.Log.Error("Failed to create new connection for force reconnect by timeout");
            }
        }

        private void StartListening(RabbitMqCredentials credentials)
        {
            if (credentials == null)
            {
                throw new NullReferenceException("RabbitMq credentials is required.");
            }

            try
            {
                // Adopting the prepared connection clears the field, so neither Dispose nor the
                // next ReconnectIfNeed treats it as still pending.
                if (reconnectRmqConnectionManager != null)
                {
                    rmqConnectionManager = reconnectRmqConnectionManager;
                    reconnectRmqConnectionManager = null;
                }
                else
                {
                    rmqConnectionManager = CreateConnectionManagerWithConnection(credentials);
                }

                // Subscribers get the sender before the listener starts. If the connection could
                // not be opened, the sender is built on a null manager and reports not ready.
                OnStartListening?.Invoke(CreateMessageSender(credentials));
                rmqListener = new MessageListener(
                    PluginContextEx.Log,
                    rmqConnectionManager,
                    credentials.QueueIn,
                    messageProcessor,
                    eventLoggerFactory,
                    null,
                    PluginContextEx.Config.MaxRmqMessageSizeBytes,
                    1,
                    PluginContextEx.Config.MaxLoggingMessageBodyLength);
                PluginContextEx.Log.Debug($"Connect to listen RMQ queue.");
                rmqListener.StartListening();
                PluginContextEx.Log.Debug($"Connect to listen RMQ queue finished successfully.");
            }
            catch (Exception e)
            {
                // On any failure while starting, StopListening clears and closes whatever was
                // already set, so nothing is left half-open.
                PluginContextEx.Log.Error($"Connect to RMQ failed.", e);
                StopListening();
            }
        }

        private void StopListening()
        {
            // The fields are cleared before the event and the disposal, so the exchange shows as
            // closed at once, even while the old connection is still closing.
            var prevRmqListener = rmqListener;
            var prevRmqConnectionManager = rmqConnectionManager;

            rmqListener = null;
            rmqConnectionManager = null;

            OnStopListening?.Invoke();

            if (prevRmqListener == null && prevRmqConnectionManager == null)
            {
                return;
            }

            // Closing runs on its own thread so that a close which hangs does not block the
            // caller.
            var connectionCloseThread = new Thread(() =>
            {
                try
                {
                    PluginContextEx.Log.Info("Starting connection close thread.");
                    prevRmqListener?.Dispose();
                    prevRmqConnectionManager?.Dispose();
                    PluginContextEx.Log.Info("Connection close thread done.");
                }
                catch (Exception e)
                {
                    PluginContextEx.Log.Error("Disconnect from RMQ failed.", e);
                }
            });
            connectionCloseThread.Start();

            // Если соединение до сих пор не закрыто, прерываем поток через 30 секунд.
            Task.Factory.StartNew(() =>
            {
                if (!connectionCloseThread.Join(TimeSpan.FromSeconds(30)))
                {
                    connectionCloseThread.Abort();
                    PluginContextEx.Log.Info("Connection close thread aborted.");
                }
            });
        }
    }
}
