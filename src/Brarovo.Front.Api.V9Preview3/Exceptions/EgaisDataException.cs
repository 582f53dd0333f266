using Brarovo.Front.Api.Attributes.JetBrains;
using System;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, вызываемое выполняемыми во внешних модулях (например, в ЕГАИС) операциями.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public sealed class EgaisDataException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="EgaisDataException"/>.
        /// </summary>
        [PublicAPI]
        public EgaisDataException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="EgaisDataException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="exciseStamp">Код маркировки товара, для которого возникла ошибка.</param>
        /// <param name="fsRarId">Рар ид торговой точки для работы с ЕГАИС.</param>
        [PublicAPI]
        public EgaisDataException(string message, string exciseStamp = null, string fsRarId = null) : base(message)
        {
            // Both values are optional and stay null when omitted. The constructor taking an inner
            // exception also leaves them null, so readers must expect null in either property.
            ExciseStamp = exciseStamp;
            FsRarId = fsRarId;
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="EgaisDataException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public EgaisDataException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"

        private EgaisDataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Values are read under the same keys written in GetObjectData, and nulls written
            // there come back as null. A missing key throws SerializationException, so both keys
            // must always be written.
            ExciseStamp = (string)info.GetValue("ExciseStamp", typeof(string));
            FsRarId = (string)info.GetValue("FsRarId", typeof(string));
        }

        /// <summary>
        /// Когда переопределено в производном классе, задает объект <see cref="SerializationInfo"/>
        /// со сведениями об исключении.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Null is written as is, which keeps the key present for the reading constructor.
            info.AddValue("ExciseStamp", ExciseStamp);
            info.AddValue("FsRarId", FsRarId);
        }        

        #endregion

        /// <summary>
        /// Код маркировки товара, для которого возникла ошибка.
        /// </summary>
        [PublicAPI]
        public string ExciseStamp { get; private set; }

        /// <summary>
        /// Рар ид торговой точки для работы с ЕГАИС.
        /// </summary>
        [PublicAPI]
        public string FsRarId { get; private set; }
    }
}
