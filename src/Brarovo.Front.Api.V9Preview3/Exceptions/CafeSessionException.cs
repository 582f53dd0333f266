using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, вызванное невозможностью начать операцию при закрытой кассовой смене.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public class CafeSessionException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="CafeSessionException"/>.
        /// </summary>
        [PublicAPI]
        public CafeSessionException(string message) : base(message)            
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="CafeSessionException"/>.
        /// </summary>
        [PublicAPI]
        [StringFormatMethod("messageFormat")]
        public CafeSessionException(string messageFormat, params object[] args) : base(messageFormat, args)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="CafeSessionException"/>.
        /// </summary>
        [PublicAPI]
        public CafeSessionException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"
        /// <summary>
        /// Создает новый экземпляр класса <see cref="CafeSessionException"/>.
        /// </summary>
        protected CafeSessionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
        #endregion
    }
}
