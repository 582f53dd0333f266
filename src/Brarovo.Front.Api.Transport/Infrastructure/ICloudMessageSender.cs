using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.Infrastructure {
    /// <summary>
    /// Обработчик отправки сообшений 
    /// </summary>
    public interface ICloudMessageSender {
        /// <summary>
        /// Доступность RMQ соединения
        /// </summary>
        bool IsReady { get; }

        /// <summary>
        /// Отправка сообщения
        /// </summary>
        /// <param name="message">Отправляемое сообщение.</param>
        void PublishMessage(Message message);
    }
}
