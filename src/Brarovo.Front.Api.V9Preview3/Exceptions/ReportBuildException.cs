using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, бросаемое сервером при попытке построения отчета, если отчет содержит в себе ошибки
    /// и не может быть построен. В InnerException содержит исходное (оригинальное) исключение.
    /// </summary>
    [PublicAPI]
    [Serializable]
    public class ReportBuildException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="ReportBuildException"/>.
        /// </summary>
        [PublicAPI]
        public ReportBuildException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="ReportBuildException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        [PublicAPI]
        public ReportBuildException(string message) : base(message)
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="ReportBuildException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public ReportBuildException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// The original exception travels as InnerException and is restored by the base chain. The
        /// class itself adds no fields.
        /// </summary>
        private ReportBuildException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
