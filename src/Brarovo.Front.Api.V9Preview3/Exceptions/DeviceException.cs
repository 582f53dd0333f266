using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, вызванное периферийным устройством.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public class DeviceException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="DeviceException"/>.
        /// </summary>
        [PublicAPI]
        public DeviceException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="DeviceException"/>.
        /// </summary>
        /// <param name="messageFormat">Формат сообщения для <see cref="string.Format(string,object[])"/>.</param>
        /// <param name="args">Массив аргументов сообщения.</param>
        [PublicAPI]
        [StringFormatMethod("messageFormat")]
        public DeviceException(string messageFormat, params object[] args)
            : base(string.Format(messageFormat, args))
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="DeviceException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public DeviceException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="DeviceException"/>.
        /// </summary>
        /// <param name="deviceErrorCode">Код ошибки устройства.</param>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public DeviceException(int deviceErrorCode, string message, Exception innerException)
            : base(string.Format("Device has thrown an error code {0}: {1}", deviceErrorCode, message), innerException)
        {
            // The code goes both into the message and into InternalErrorCode. For example, code 5
            // with message "Paper out" gives "Device has thrown an error code 5: Paper out". The
            // int widens to the long property.
            InternalErrorCode = deviceErrorCode;
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="DeviceException"/>.
        /// </summary>
        [PublicAPI]
        public DeviceException(int deviceErrorCode, string messageFormat, params object[] args)
            : base(string.Format(messageFormat, args))
        {
            // Unlike the overload above, this one does not add the code to the message; only the
            // formatted messageFormat is used. string.Format throws FormatException when the
            // format names an argument index beyond args.
            InternalErrorCode = deviceErrorCode;
        }

        #region "Serialization"

        private DeviceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // GetInt64 must match the long written in GetObjectData, and a missing key throws
            // SerializationException. Constructors that take no code leave it at zero, which is
            // written and restored like any other value.
            InternalErrorCode = info.GetInt64("InternalErrorCode");
        }

        /// <summary>
        /// Когда переопределено в производном классе, задает объект <see cref="SerializationInfo"/>
        /// со сведениями об исключении.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("InternalErrorCode", InternalErrorCode);
        }

        #endregion

        /// <summary>
        /// Код ошибки устройства.
        /// </summary>
        [PublicAPI]
        public long InternalErrorCode { get; private set; }
    }
}
