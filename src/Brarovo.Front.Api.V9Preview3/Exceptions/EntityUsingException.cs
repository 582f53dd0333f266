using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Базовый класс для всех исключений, обозначающих проблемы с передачей в метод API сущности неверного типа,
    /// или сущности не из текущей базы.
    /// </summary>
    [Serializable]
    public class EntityUsingException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityUsingException"/>.
        /// </summary>
        /// <param name="entityId">Идентификатор сущности, обработка которой вызвала исключение.</param>
        public EntityUsingException(Guid entityId)
        {
            // The message stays the runtime default here, and EntityId is the only payload.
            // Guid.Empty is accepted like any other id.
            EntityId = entityId;
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityUsingException"/>.
        /// </summary>
        /// <param name="entityId">Идентификатор сущности, обработка которой вызвала исключение.</param>
        /// <param name="messageFormat">Формат сообщения об ошибке.</param>
        /// <param name="args">Аргументы сообщения об ошибке.</param>
        [StringFormatMethod("messageFormat")]
        public EntityUsingException(Guid entityId, string messageFormat, params object[] args)
            : base(string.Format(messageFormat, args))
        {
            // The message is formatted once, here. string.Format throws FormatException for a
            // placeholder index beyond args and ArgumentNullException for a null format.
            EntityId = entityId;
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityUsingException"/>.
        /// </summary>
        /// <param name="entityId">Идентификатор сущности, обработка которой вызвала исключение.</param>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        public EntityUsingException(Guid entityId, string message, Exception innerException)
            : base(message, innerException)
        {
            // The message is kept without formatting, so any braces in it stay as they are.
            EntityId = entityId;
        }

        #region "Serialization"

        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityUsingException"/>.
        /// </summary>
        protected EntityUsingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // EntityId is get-only, so every constructor, including this one, must assign it. The
            // derived classes rely on this chain to restore the id.
            EntityId = (Guid)info.GetValue("EntityId", typeof(Guid));
        }

        /// <summary>
        /// Когда переопределено в производном классе, задает объект <see cref="SerializationInfo"/>
        /// со сведениями об исключении.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Derived classes that override this method must call it, or "EntityId" is not written
            // and the reading constructor throws SerializationException.
            info.AddValue("EntityId", EntityId);
        }

        #endregion

        /// <summary>
        /// Идентификатор сущности, обработка которой вызвала исключение.
        /// </summary>
        [PublicAPI]
        public Guid EntityId { get; }
    }
}
