using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, бросаемое при ошибке работы внешнего блока логики, например, плагина.
    /// </summary>
    [Serializable]
    public class ExternalOperationFailedException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="ExternalOperationFailedException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        public ExternalOperationFailedException(string message) : base(message)
        {
        }

        #region "Serialization"

        /// <summary>
        /// Создает новый экземпляр класса <see cref="ExternalOperationFailedException"/> на основе <see cref="SerializationInfo"/>.
        /// </summary>
        /// <param name="info">Информация для десериализации.</param>
        /// <param name="context">Контекст десериализации.</param>
        protected ExternalOperationFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
