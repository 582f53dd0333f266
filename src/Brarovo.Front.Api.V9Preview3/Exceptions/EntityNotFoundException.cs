using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, выбрасываемое, когда сущность отсутствует в базе данных ресторана.
    /// </summary>
    [Serializable]
    public sealed class EntityNotFoundException : EntityUsingException
    {            
        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityNotFoundException"/>.
        /// </summary>
        /// <param name="entityId">Идентификатор сущности, обработка которого вызвала исключение.</param>
        /// <param name="entityType">Тип сущности, обработка которой вызвала исключение.</param>
        public EntityNotFoundException(Guid entityId, Type entityType)
            : base(entityId, "{0} with id {1} not found.", entityType.Name, entityId)
        {
        }
           
        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityNotFoundException"/>.
        /// </summary>
        /// <param name="entityId">Идентификатор сущности, обработка которой вызвала исключение.</param>
        /// <param name="messageFormat">Формат сообщения об ошибке.</param>
        /// <param name="args">Аргументы сообщения об ошибке.</param>
        [StringFormatMethod("messageFormat")]
        public EntityNotFoundException(Guid entityId, string messageFormat, params object[] args)
            : base(entityId, messageFormat, args)
        {
        }

        #region Serialization

        /// <summary>
        /// Only EntityId and the message are restored. The entity type appears only inside the
        /// message, built from Type.Name without the namespace, for example "Order with id … not
        /// found.".
        /// </summary>
        private EntityNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
