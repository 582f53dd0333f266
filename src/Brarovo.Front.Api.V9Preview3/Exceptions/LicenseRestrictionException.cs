using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, генерирующееся при несоблюдении ограничений лицензии.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public sealed class LicenseRestrictionException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="LicenseRestrictionException"/>.
        /// </summary>
        [PublicAPI]
        public LicenseRestrictionException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="LicenseRestrictionException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        [PublicAPI]
        public LicenseRestrictionException(string message) : base(message)
        {
        }

        #region "Serialization"

        /// <summary>
        /// Nothing beyond the message is restored. The formatter calls this private constructor by
        /// reflection.
        /// </summary>
        private LicenseRestrictionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {

        }

        #endregion
    }
}
