using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, бросаемое при ошибках регистрации внешнего агента обработки платежей.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public class PaymentSystemRegistrationException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="PaymentSystemRegistrationException"/>.
        /// </summary>
        [PublicAPI]
        public PaymentSystemRegistrationException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="PaymentSystemRegistrationException"/>.
        /// </summary>
        /// <param name="messageFormat">Формат сообщения для <see cref="string.Format(string,object[])"/>.</param>
        /// <param name="args">Массив аргументов сообщения.</param>
        [PublicAPI]
        [StringFormatMethod("messageFormat")]
        public PaymentSystemRegistrationException(string messageFormat, params object[] args)
            : base(string.Format(messageFormat, args))
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="PaymentSystemRegistrationException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public PaymentSystemRegistrationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// The class adds no fields, so the base chain restores the message and inner exception in
        /// full. Only this class can call this constructor; the formatter reaches it by reflection.
        /// </summary>
        private PaymentSystemRegistrationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
