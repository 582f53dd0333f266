using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>Исключение, бросаемое при не удавшейся обработке оплаты обработчиком пользователя.</summary>
    [Serializable]
    [PublicAPI]
    public sealed class PaymentActionFailedException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="PaymentActionFailedException"/>.
        /// </summary>
        [PublicAPI]
        public PaymentActionFailedException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="PaymentActionFailedException"/>.
        /// </summary>
        /// <param name="keepInOrder">
        /// Оставить ли способ оплаты в списке способов заказа
        /// (или удалить, как если бы обработка оплаты не выполнялась).
        /// </param>
        [PublicAPI]
        public PaymentActionFailedException(bool keepInOrder = false)
        {
            // A call with no arguments binds to the parameterless constructor, not this one.
            // KeepInOrder is false in both cases.
            KeepInOrder = keepInOrder;
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="PaymentActionFailedException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="keepInOrder">
        /// Оставить ли способ оплаты в списке способов заказа
        /// (или удалить, как если обработка оплаты не завершалась).
        /// </param>
        [PublicAPI]
        public PaymentActionFailedException(string message, bool keepInOrder = false) : base(message)
        {
            // Reason and Details stay null here. Only the internal constructor sets them.
            KeepInOrder = keepInOrder;
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="PaymentActionFailedException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="reason">Причина ошибки.</param>
        /// <param name="details">Подробное описание ошибки.</param>
        [PublicAPI]
        internal PaymentActionFailedException(string message, PaymentActionFailedExceptionReason? reason, string details)
            : base(message)
        {
            // This constructor, in turn, leaves KeepInOrder false, so a failure built here always
            // asks for the payment to be removed.
            Reason = reason;
            Details = details;            
        }

        #region "Serialization"

        private PaymentActionFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // All three keys are written by GetObjectData even when their values are null, so
            // reading never hits a missing key. A null Reason or Details comes back as null.
            Reason = (PaymentActionFailedExceptionReason?) info.GetValue("Reason", typeof(PaymentActionFailedExceptionReason?));
            Details = (string) info.GetValue("Details", typeof(string));
            KeepInOrder = (bool)info.GetValue("KeepInOrder", typeof(bool));
        }

        /// <summary>
        /// Когда переопределено в производном классе, задает объект <see cref="SerializationInfo"/>
        /// со сведениями об исключении.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The write order does not matter. Only the key names link each value to the reading
            // constructor.
            info.AddValue("Reason", Reason);
            info.AddValue("Details", Details);
            info.AddValue("KeepInOrder", KeepInOrder);
        }

        #endregion

        /// <summary>
        /// Причина ошибки.
        /// </summary>
        [PublicAPI]
        [CanBeNull]
        public PaymentActionFailedExceptionReason? Reason { get; private set; }

        /// <summary>
        /// Подробное описание ошибки.
        /// </summary>
        [PublicAPI]
        [CanBeNull]
        public string Details { get; private set; }

        /// <summary>
        /// Оставить ли тип оплаты в списке типов заказа (или удалить, как если бы обработка оплаты не выполнялась).
        /// </summary>
        [PublicAPI]
#pragma warning disable 618
        internal bool KeepInOrder { get; private set; }
#pragma warning restore 618
    }
}
