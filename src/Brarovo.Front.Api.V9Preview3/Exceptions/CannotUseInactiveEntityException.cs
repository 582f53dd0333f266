using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Это исключение возникает, если необходимо использовать неактивную сущность,
    /// но это запрещено.
    /// </summary>
    [Serializable]
    public sealed class CannotUseInactiveEntityException : EntityUsingException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="CannotUseInactiveEntityException"/>.
        /// </summary>
        /// <param name="entityId">Идентификатор сущности, обработка которой вызвала исключение.</param>
        /// <param name="message">Сообщение об ошибке.</param>
        public CannotUseInactiveEntityException(Guid entityId, string message) : base(entityId, message)
        {
        }

        #region Serialization

        /// <summary>
        /// Only the EntityId restored by the base chain is carried. The class adds no state, and
        /// the formatter calls this private constructor by reflection.
        /// </summary>
        private CannotUseInactiveEntityException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
        
        #endregion
    }
}
