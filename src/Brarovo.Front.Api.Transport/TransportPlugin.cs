/*
 * Builds the transport's parts in dependency order, starts its background loops, and tears
 * everything down on Dispose. The queue manager, the handshake worker and the entity updater share
 * one EntitiesToUpdate instance. The handshake worker and the external operation provider share
 * one call settings factory. The three loops run on pool threads with the plugin's cancellation
 * token. The check-updates counter and the version logger are kept in no field, so only cancelling
 * that token stops them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.BugReport;
using Brarovo.Front.Api.Transport.Infrastructure.CloudConnector;
using Brarovo.Front.Api.Transport.Infrastructure.Notifications;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.ServiceClient;

namespace Brarovo.Front.Api.Transport
{
    /// <summary>
    ///     Точка входа плагина: создаёт части транспорта, запускает их и останавливает при выгрузке.
    /// </summary>
    public sealed class TransportPlugin : IFrontPlugin
    {
        /// <summary>
        /// Timeout handed to the call settings factory for cloud calls.
        /// </summary>
        private static readonly TimeSpan CloudCallTimeout = TimeSpan.FromSeconds(15);

        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly MessagesQueueManager messagesQueueManager;
        private readonly NotifiersService notifiersService;
        private readonly BugReportService bugReportService;
        private readonly HandshakeWorker handshakeWorker;
        private readonly HttpQueueProcessor httpQueueProcessor;
        private readonly EntityUpdater entityUpdater;
        private readonly ExternalOperationProvider externalOperationProvider;
        private readonly ServerConnectionChecker serverConnectionChecker;

        public TransportPlugin()
        {
            var entitiesToUpdate = new EntitiesToUpdate();
            messagesQueueManager = new MessagesQueueManager(entitiesToUpdate);
            notifiersService = new NotifiersService(messagesQueueManager);
            bugReportService = new BugReportService(PluginContextEx.Config.TerminalGroup.Id);
            // Initialised before the handshake worker, which receives it.
            bugReportService.Init();
            var methodCallSettingsFactory = new MethodCallSettingsFactory(CloudCallTimeout);
            handshakeWorker = new HandshakeWorker(messagesQueueManager, notifiersService, entitiesToUpdate, methodCallSettingsFactory, bugReportService);
            var checkUpdatesCounter = new CheckUpdatesCounter(messagesQueueManager, handshakeWorker);
            httpQueueProcessor = new HttpQueueProcessor(messagesQueueManager, handshakeWorker, checkUpdatesCounter);
            entityUpdater = new EntityUpdater(entitiesToUpdate, messagesQueueManager, handshakeWorker);
            externalOperationProvider = new ExternalOperationProvider(handshakeWorker, methodCallSettingsFactory, messagesQueueManager);
            serverConnectionChecker = new ServerConnectionChecker(handshakeWorker);

            Task.Run(() => handshakeWorker.Run(cancellation.Token));
            Task.Run(() => checkUpdatesCounter.Run(cancellation.Token));
            Task.Run(() => new LogVersionWorker().Run(cancellation.Token));
        }

        public void Dispose()
        {
            // Cancelling first lets the loops stop before the parts they use are disposed. The
            // queue manager, which most of the other parts received, is disposed last.
            cancellation.Cancel();
            handshakeWorker.Dispose();
            notifiersService.Dispose();
            httpQueueProcessor.Dispose();
            entityUpdater.Dispose();
            externalOperationProvider.Dispose();
            serverConnectionChecker.Dispose();
            bugReportService.Dispose();
            PluginContextEx.Status.Dispose();
            messagesQueueManager.Dispose();
        }
    }
}
