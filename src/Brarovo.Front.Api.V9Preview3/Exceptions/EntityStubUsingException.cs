using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, наступившее в результате попытки применения заглушки сущности.
    /// </summary>
    [Serializable]
    public sealed class EntityStubUsingException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="EntityStubUsingException" />.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        public EntityStubUsingException(string message) : base(message)
        {
        }

        #region Serialization

        /// <summary>
        /// The class has no state beyond the message. The formatter calls this private constructor
        /// by reflection.
        /// </summary>
        private EntityStubUsingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
