using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение при неудачной попытке аутентификации пользователя.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public sealed class AuthenticationException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="AuthenticationException"/>.
        /// </summary>
        [PublicAPI]
        public AuthenticationException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="AuthenticationException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        [PublicAPI]
        public AuthenticationException(string message) : base(message)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="AuthenticationException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public AuthenticationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// The formatter finds this constructor by reflection, so making it private does not block
        /// deserialization. The class adds no fields, so the base chain restores its whole state:
        /// message, stack trace and inner exception.
        /// </summary>
        private AuthenticationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
