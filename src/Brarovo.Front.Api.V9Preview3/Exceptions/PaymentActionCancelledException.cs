using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>Исключение, бросаемое при отмене оплаты обработчиком пользователя.</summary>
    [Serializable]
    [PublicAPI]
    public sealed class PaymentActionCancelledException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="PaymentActionCancelledException"/>.
        /// </summary>
        [PublicAPI]
        public PaymentActionCancelledException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="PaymentActionCancelledException"/>.
        /// </summary>
        /// <param name="keepInOrder">
        /// Оставить ли способ оплаты в списке способов заказа
        /// (или удалить, как если обработка оплаты не завершалась).
        /// </param>
        [PublicAPI]
        public PaymentActionCancelledException(bool keepInOrder = false)
        {
            // A call with no arguments binds to the parameterless constructor, not this one.
            // KeepInOrder is false in both cases.
            KeepInOrder = keepInOrder;
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="PaymentActionCancelledException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="keepInOrder">
        /// Оставить ли способ оплаты в списке способов заказа
        /// (или удалить, как если обработка оплаты не завершалась).
        /// </param>
        [PublicAPI]
        public PaymentActionCancelledException(string message, bool keepInOrder = false) : base(message)
        {            
            KeepInOrder = keepInOrder;
        }

        #region "Serialization"

        private PaymentActionCancelledException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // KeepInOrder is internal but still serialized, so its value survives a round trip.
            // The key must match the one written in GetObjectData, or SerializationException is
            // thrown.
            KeepInOrder = (bool)info.GetValue("KeepInOrder", typeof(bool));
        }

        /// <summary>
        /// Когда переопределено в производном классе, задает объект <see cref="SerializationInfo"/>
        /// со сведениями об исключении.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Without this write, a deserialized instance would fail in the reading constructor
            // instead of defaulting to false.
            info.AddValue("KeepInOrder", KeepInOrder);
        }

        #endregion

        /// <summary>
        /// Оставить ли тип оплаты в списке типов заказа (или удалить, как если обработка оплаты не завершалась).
        /// </summary>
        [PublicAPI]
#pragma warning disable 618
        internal bool KeepInOrder { get; private set; }
#pragma warning restore 618
    }
}
