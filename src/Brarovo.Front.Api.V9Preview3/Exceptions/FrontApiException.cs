using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Базовый класс для всех исключений, бросаемых методами Front API.
    /// </summary>
    [Serializable]
    public abstract class FrontApiException : Exception
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="FrontApiException"/>.
        /// </summary>
        protected FrontApiException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="FrontApiException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        protected FrontApiException(string message) : base(message)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="Exception"/> на основе сообщения об ошибке,
        /// отформатированного в соответствии со спецификацией <see cref="string.Format(string,object[])"/>.
        /// </summary>
        /// <param name="messageFormat">Формат сообщения об ошибке.</param>
        /// <param name="args">Аргументы сообщения об ошибке.</param>
        [StringFormatMethod("messageFormat")]
        protected FrontApiException(string messageFormat, params object[] args)
            : base(string.Format(messageFormat, args))
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="FrontApiException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        protected FrontApiException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// Создает новый экземпляр класса <see cref="FrontApiException"/> на основе <see cref="SerializationInfo"/>.
        /// </summary>
        /// <param name="info">Информация для десериализации.</param>
        /// <param name="context">Контекст десериализации.</param>
        protected FrontApiException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
