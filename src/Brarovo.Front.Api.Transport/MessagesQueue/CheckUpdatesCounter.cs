/*
 * Counts check-update errors by type and periodically sends the accumulated counts to the messages
 * queue. Increase can be called from any thread and updates the counts under a lock. Run loops
 * until cancellation: it sends, then waits for the interval given by the latest handshake result,
 * or 30 seconds if there is none. Nothing is sent before a handshake result arrives, and counts
 * keep accumulating in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using iikoTransport.TransportService.Contracts.Front;

using Brarovo.Front.Api.Transport.Infrastructure;

using PluginContext = Brarovo.Front.Api.Transport.Infrastructure.PluginContextEx;


namespace Brarovo.Front.Api.Transport.MessagesQueue
{
	public class CheckUpdatesCounter
	{
		private static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(30);

		private readonly IMessagesQueueManager messagesQueueManager;
		private HandshakeResult handshakeResult;
		private readonly object countersLock = new object();
		private Dictionary<FrontCheckUpdatesErrorType, int> counters = new Dictionary<FrontCheckUpdatesErrorType, int>();

		public CheckUpdatesCounter(IMessagesQueueManager messagesQueueManager, HandshakeWorker handshakeWorker)
		{
			this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
			// The handshake result is replaced each time the worker raises the event. Run reads it
			// without taking the lock.
			handshakeWorker.HandshakeResultChanged += result => this.handshakeResult = result;
		}

		public void Increase(FrontCheckUpdatesErrorType errorType)
		{
			lock (countersLock)
			{
				if (!counters.TryGetValue(errorType, out int counter))
				{
					counter = 0;
				}

				counters[errorType] = counter + 1;
			}
		}

		public async Task Run(CancellationToken cancellationToken)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				SendStatusIfNeed();
				// SendStatusFrequency is in seconds. A value of 60 gives a one-minute wait; a
				// missing handshake result or frequency falls back to DefaultDelay.
				int? delayInSeconds = this.handshakeResult?.UpdateParams?.SendStatusFrequency;
				TimeSpan delay = !delayInSeconds.HasValue ? DefaultDelay : TimeSpan.FromSeconds(delayInSeconds.Value);
				// When cancellation is requested during the wait, Task.Delay throws, so Run
				// usually ends with a cancellation exception rather than by leaving the loop.
				await Task.Delay(delay, cancellationToken);
			}
		}

		private void SendStatusIfNeed()
		{
			if (this.handshakeResult == null)
			{
				return;
			}

			Dictionary<FrontCheckUpdatesErrorType, int> countersCopy;
			lock (countersLock)
			{
				if (!this.counters.Any())
				{
					return;
				}

				// The dictionary is swapped rather than copied, so the send can happen outside the
				// lock while new increments go into the fresh dictionary.
				countersCopy = this.counters;
				this.counters = new Dictionary<FrontCheckUpdatesErrorType, int>();
			}

			try
			{
				this.messagesQueueManager.FrontCheckUpdatesError(countersCopy);
			}
			catch (Exception ex)
			{
				// Counts taken for a failed send are dropped rather than put back.
				PluginContext.Log.Error($"Failed to send check updates counters: {ex.Message}");
			}
		}
	}
}
