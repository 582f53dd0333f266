using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, генерирующееся при отсутствии права использования указанного функционала в текущей конфигурации.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public sealed class InsufficientLicenseException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="InsufficientLicenseException"/>.
        /// </summary>
        [PublicAPI]
        public InsufficientLicenseException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="InsufficientLicenseException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        [PublicAPI]
        public InsufficientLicenseException(string message) : base(message)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="InsufficientLicenseException"/>.
        /// </summary>
        [PublicAPI]
        [StringFormatMethod("messageFormat")]
        public InsufficientLicenseException(string messageFormat, params object[] args)
            : base(messageFormat, args)
        {
        }

        #region "Serialization"

        /// <summary>
        /// The class adds no fields, so the base chain restores its whole state. Private is enough
        /// because the class is sealed and the formatter calls it by reflection.
        /// </summary>
        private InsufficientLicenseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {

        }

        #endregion
    }
}
