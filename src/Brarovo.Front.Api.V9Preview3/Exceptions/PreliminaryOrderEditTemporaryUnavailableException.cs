using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, возникающее при попытке выполнить операцию над предзаказом,
    /// но выполнение этой операции сейчас невозможно.
    /// Операцию нужно повторить попытку позже.
    /// </summary>
    [Serializable]
    public sealed class PreliminaryOrderEditTemporaryUnavailableException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="PreliminaryOrderEditTemporaryUnavailableException"/>.
        /// </summary>
        public PreliminaryOrderEditTemporaryUnavailableException(string message) : base(message)
        {
        }

        #region "Serialization"

        /// <summary>
        /// Nothing beyond the message is restored. The formatter calls this private constructor by
        /// reflection.
        /// </summary>
        private PreliminaryOrderEditTemporaryUnavailableException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
