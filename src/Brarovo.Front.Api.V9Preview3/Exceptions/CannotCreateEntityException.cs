using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Это исключение возникает, если необходимо создать сущность определенного типа, но для данной сущности этот блокирующий вызов невозможен.
    /// В данном случае метод API завершит свою работу с этим исключением, прервав работу плагина.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public class CannotCreateEntityException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="CannotCreateEntityException"/>.
        /// </summary>
        [PublicAPI]
        public CannotCreateEntityException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="CannotCreateEntityException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        [PublicAPI]
        public CannotCreateEntityException(string message) : base(message)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="CannotCreateEntityException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public CannotCreateEntityException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// Only this class can call this constructor, and the formatter reaches it by reflection.
        /// The class adds no fields, so the message and inner exception restored by the base chain
        /// are its whole state.
        /// </summary>
        private CannotCreateEntityException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
