using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, сигнализирующее о невозможности исполнить операцию, поскольку устройство не было запущено
    /// </summary>
    [Serializable]
    [PublicAPI]
    public sealed class DeviceNotStartedException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="DeviceNotStartedException"/>.
        /// </summary>
        [PublicAPI]
        public DeviceNotStartedException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="DeviceNotStartedException"/>.
        /// </summary>
        [PublicAPI]
        [StringFormatMethod("messageFormat")]
        public DeviceNotStartedException(string messageFormat, params object[] args)
            : base(string.Format(messageFormat, args))
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="DeviceNotStartedException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public DeviceNotStartedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// The class has no state beyond the base exception, so nothing extra is read. Private is
        /// enough since the class is sealed and the formatter calls this constructor by reflection.
        /// </summary>
        private DeviceNotStartedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion

    }
}
