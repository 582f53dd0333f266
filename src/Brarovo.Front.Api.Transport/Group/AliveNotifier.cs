/*
 * Periodically reports that the configured terminal group is alive: an Rx interval timer started
 * in the constructor calls the message queue manager on each tick with the group from the plugin
 * config and the interval. Failures in a tick are logged, not rethrown, so the timer keeps
 * running; Dispose stops it.
 */
using System;
using System.Reactive.Linq;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.Group
{
    public sealed class AliveNotifier : IDisposable
    {
        private readonly IDisposable resources;
        private readonly MessagesQueueManager messagesQueueManager;
        private readonly TransportLogger logger;

        public bool IsDisposed;

        public AliveNotifier(MessagesQueueManager messagesQueueManager, TimeSpan reportAliveInterval,
            TransportLogger logger)
        {
            this.messagesQueueManager = messagesQueueManager ??
                                        throw new ArgumentNullException(nameof(messagesQueueManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            ReportAliveInterval = reportAliveInterval;
            IsDisposed = false;
            // Observable.Interval first fires after one full interval, on a scheduler thread, so
            // the first report is not immediate.
            resources = Observable.Interval(reportAliveInterval).Subscribe(_ => { UploadTerminalGroupAlive(); });
        }

        public TimeSpan ReportAliveInterval { get; }

        private void UploadTerminalGroupAlive()
        {
            try
            {
                messagesQueueManager.UploadTerminalGroupAlive(PluginContextEx.Config.TerminalGroup, ReportAliveInterval);
            }
            catch (Exception e)
            {
                logger.Error($"Unhandled error in {nameof(AliveNotifier)}.", e);
            }
        }

        public void Dispose()
        {
            IsDisposed = true;
            resources.Dispose();
        }
    }
}
