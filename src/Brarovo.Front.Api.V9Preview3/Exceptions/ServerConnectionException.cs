using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, бросаемое плагином/приложением при потере соединения с сервером.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public class ServerConnectionException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="ServerConnectionException"/>.
        /// </summary>
        [PublicAPI]
        public ServerConnectionException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="ServerConnectionException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        [PublicAPI]
        public ServerConnectionException(string message) : base(message)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="ServerConnectionException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public ServerConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// The class adds no fields, so the base chain restores its whole state. Only this class
        /// can call this constructor; the formatter reaches it by reflection.
        /// </summary>
        private ServerConnectionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
