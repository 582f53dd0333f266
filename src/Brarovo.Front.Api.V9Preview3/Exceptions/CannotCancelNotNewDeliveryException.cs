using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Это исключение будет брошено, если попытаться отменить сущность доставки, не находящуюся на стадии чека или приготовления под руками
    /// </summary>
    [PublicAPI]
    [Serializable]
    public sealed class CannotCancelNotNewDeliveryException : EntityUsingException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="CannotCancelNotNewDeliveryException" />.
        /// </summary>
        /// <param name="deliveryId">Идентификатор доставки</param>
        [PublicAPI]
        public CannotCancelNotNewDeliveryException(Guid deliveryId) : base(deliveryId)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="CannotCancelNotNewDeliveryException" />.
        /// </summary>
        /// <param name="deliveryId">Идентификатор доставки</param>
        /// <param name="message">Сообщение об ошибке.</param>
        [PublicAPI]
        public CannotCancelNotNewDeliveryException(Guid deliveryId, string message) : base(deliveryId, message)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="CannotCancelNotNewDeliveryException" />.
        /// </summary>
        /// <param name="deliveryId">Идентификатор доставки</param>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public CannotCancelNotNewDeliveryException(Guid deliveryId, string message, Exception innerException)
            : base(deliveryId, message, innerException)
        {
        }

        /// <summary>
        /// EntityId, which here is the delivery id, is restored through the EntityUsingException
        /// chain. This class adds no fields, so it needs no GetObjectData override. Private is
        /// enough since the class is sealed and the formatter calls this constructor by reflection.
        /// </summary>
        private CannotCancelNotNewDeliveryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
