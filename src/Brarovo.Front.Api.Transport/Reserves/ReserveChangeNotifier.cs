using System;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Transport.Extensions;
using iikoTransport.Logging;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.Reserves
{
	/// <summary>
	/// Оповещатель об изменении резерва.
	/// </summary>
	public class ReserveChangeNotifier : IDisposable
	{
		#region Fields

		private readonly IMessagesQueueManager messagesQueueManager;
		private readonly IDisposable reserveChangesSubscriber;
		private readonly ILog logger;

		#endregion

		#region Constructor

		/// <summary>
		/// Создать экземпляр класса <see cref="ReserveChangeNotifier"/>
		/// </summary>
		/// <param name="syncInterval">Интервал пакетной синхронизации.</param>
		/// <param name="messagesQueueManager">Объект реализующий IMessagesQueueManager.</param>
		/// <param name="logger">Объект реализующий интерфейс ILog для логирования.</param>
		public ReserveChangeNotifier(TimeSpan syncInterval, IMessagesQueueManager messagesQueueManager, ILog logger)
		{
			// This subscription is the only resource the instance holds, and Dispose releases it.
			reserveChangesSubscriber =
				PluginContext.Notifications.ReserveChanged.DelayAndGetLast(syncInterval).Subscribe(OnReserveChanged);
			this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException("messagesQueueManager");
			this.logger = logger ?? throw new ArgumentNullException("logger");
		}

		#endregion

		#region Events
		/// <summary>
		/// Обработчик изменения резерва.
		/// </summary>
		/// <param name="args">Информация об изменении резерва.</param>
		private void OnReserveChanged(Brarovo.Front.Api.Data.Common.EntityChangedEventArgs<IReserve> args)
		{
			var reserve = args.Entity;
			try
			{
				// Removed events upload a delete. Every other event type uploads the full reserve
				// as an update.
				if (args.EventType == Data.Common.EntityEventType.Removed)
				{
					logger.Info(string.Format("Reserve {0} ({1}) deleted.", reserve.Id, reserve.ExternalId));
					messagesQueueManager.UploadReserveDelete(reserve);
				}
				else
				{
					logger.Info(string.Format("Reserve {0} ({1}) changed.", reserve.Id, reserve.ExternalId));
					messagesQueueManager.UploadReserveUpdate(reserve);
				}
			}
			catch (Exception ex)
			{
				// Errors are logged and swallowed, so they do not propagate out of the
				// subscription callback.
				logger.Error(
					"Unhandled error in ReserveChangeNotifier " +
						string.Format("[eventType: {0}, reserveId: {1} ({2})].",
							args.EventType, reserve.Id, reserve.ExternalId),
					ex);
			}
		}

		#endregion

		#region Dispose
		/// <summary>
		/// Освобождает ресурсы занятые экземпляром класса <see cref="ReserveChangeNotifier"/>.
		/// </summary>
		public void Dispose()
		{
			// After this, OnReserveChanged receives no more reserve change events.
			reserveChangesSubscriber.Dispose();
		}
		#endregion
	}
}
