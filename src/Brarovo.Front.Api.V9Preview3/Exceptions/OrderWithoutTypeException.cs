using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение на случай попытки выполнения операции над заказом без типа
    /// (<see cref="IOrder.OrderTypeId"/> равно <c><see langword="null"/></c>).
    /// </summary>
    [Serializable]
    [PublicAPI]
    public sealed class OrderWithoutTypeException : EntityUsingException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="OrderWithoutTypeException"/>.
        /// </summary>
        [PublicAPI]
        public OrderWithoutTypeException(Guid entityId) : base(entityId)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="OrderWithoutTypeException"/>.
        /// </summary>
        [PublicAPI]
        public OrderWithoutTypeException(Guid entityId, string messageFormat, params object[] args)
            : base(entityId, messageFormat, args)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="OrderWithoutTypeException"/>.
        /// </summary>
        [PublicAPI]
        public OrderWithoutTypeException(Guid entityId, string message, Exception innerException)
            : base(entityId, message, innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// The order id comes back as EntityId through the EntityUsingException chain. This class
        /// adds no fields of its own.
        /// </summary>
        private OrderWithoutTypeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
