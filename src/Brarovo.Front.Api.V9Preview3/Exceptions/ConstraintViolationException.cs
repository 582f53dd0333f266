using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, вызываемое при нарушении бизнес-правил.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public class ConstraintViolationException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="ConstraintViolationException"/>.
        /// </summary>
        [PublicAPI]
        public ConstraintViolationException(string message) : base(message)            
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="ConstraintViolationException"/>.
        /// </summary>
        [PublicAPI]
        [StringFormatMethod("messageFormat")]
        public ConstraintViolationException(string messageFormat, params object[] args) : base(messageFormat, args)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="ConstraintViolationException"/>.
        /// </summary>
        [PublicAPI]
        public ConstraintViolationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"
        /// <summary>
        /// Создает новый экземпляр класса <see cref="ConstraintViolationException"/>.
        /// </summary>
        protected ConstraintViolationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
        #endregion
    }
}
