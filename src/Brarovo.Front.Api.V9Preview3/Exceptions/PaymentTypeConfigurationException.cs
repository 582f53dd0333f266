using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение на случай ошибки бизнес-конфигурирования типа оплаты заказа.
    /// </summary>
    [Serializable]
    public sealed class PaymentTypeConfigurationException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="PaymentTypeConfigurationException"/>.
        /// </summary>
        /// <param name="paymentTypeId">
        /// Идентификатор типа оплаты заказа - источника исключительной ситуации.
        /// </param>
        /// <param name="message">Сообщение об ошибке.</param>
        public PaymentTypeConfigurationException(Guid paymentTypeId, string message) : base(message)
        {
            // Guid.Empty is accepted like any other id, and no check is made that the payment type
            // exists.
            PaymentTypeId = paymentTypeId;
        }

        #region "Serialization"

        private PaymentTypeConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The id is read under the key written in GetObjectData. A missing key throws
            // SerializationException, so both sides must keep the same name.
            PaymentTypeId = (Guid)info.GetValue("PaymentTypeId", typeof(Guid));
        }

        /// <summary>
        /// Когда переопределено в производном классе, задает объект <see cref="SerializationInfo"/>
        /// со сведениями об исключении.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("PaymentTypeId", PaymentTypeId);
        }

        #endregion

        /// <summary>
        /// Идентификатор типа оплаты заказа, в результате обработки которого возникло исключение.
        /// </summary>
        [PublicAPI]
        public Guid PaymentTypeId { get; private set; }
    }
}
