using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, выбрасываемое в результате неудачной попытки провести операцию
    /// над заказом внутри операции <see cref="IOrder.ProceedPayment"/>.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public sealed class BeforeProceedOrderPaymentOperationException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="BeforeProceedOrderPaymentOperationException"/>.
        /// </summary>
        [PublicAPI]
        public BeforeProceedOrderPaymentOperationException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="BeforeProceedOrderPaymentOperationException"/>.
        /// </summary>
        [PublicAPI]
        public BeforeProceedOrderPaymentOperationException(string message) : base(message)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="BeforeProceedOrderPaymentOperationException"/>.
        /// </summary>
        [PublicAPI]
        public BeforeProceedOrderPaymentOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// The formatter reaches this private constructor by reflection, and private is enough
        /// because the class is sealed. The class carries no state of its own, so any field added
        /// later needs a GetObjectData override and a matching read here.
        /// </summary>
        private BeforeProceedOrderPaymentOperationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
