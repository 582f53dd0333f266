using System;
using iikoTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.Infrastructure {
    /// <summary>
    /// Обработчик соединения с облаком
    /// </summary>
    public interface ICloudExchange  {
        /// <summary>
        /// Состояние RMQ подключения 
        /// </summary>
        string ConnectionStatus { get; }

        /// <summary>
        /// Признак отсутствия проблем с сетью.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// параметры транспортной сети
        /// </summary>
        FrontExchangeOptions ExchangeOptions { get; }

        /// <summary>
        /// Переподключается при необходимости.
        /// </summary>
        /// <param name="credentials">Текущие данные подключения.</param>
        /// <param name="prevCredentials">Предыдущие данные подключения.</param>
        void ReconnectIfNeed(RabbitMqCredentials credentials, RabbitMqCredentials prevCredentials);

        /// <summary>
        /// Освобождает данные подключения
        /// </summary>
        /// <param name="gracefulShutdown"> Если подключение удачное - отправляем сообщение CloseConnection </param>
        void Dispose(bool gracefulShutdown);

        /// <summary>
        /// Событие старта прослушивания входящих сообщений
        /// </summary>
        event Action<ICloudMessageSender> OnStartListening;

        /// <summary>
        /// Событие конца прослушивания входящих сообщений
        /// </summary>
        event Action OnStopListening;

    }
}
