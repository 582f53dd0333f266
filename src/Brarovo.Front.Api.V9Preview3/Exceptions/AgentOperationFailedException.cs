using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
#pragma warning disable 618
    /// <summary>
    /// Исключение, бросаемое при ошибке во взаимодействии с финансовым агентом во фронте.
    /// </summary>
    [PublicAPI]
    [Serializable]
    public class AgentOperationFailedException : ExternalOperationFailedException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="AgentOperationFailedException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="hrCode">Код ошибки из Агента.</param>
        /// <param name="nCode">Внутренний код ошибки Агента.</param>
        [PublicAPI]
        public AgentOperationFailedException(string message, long hrCode, int nCode) : base(message)
        {
            // HrCode is a long and NCode an int. Both are kept as given with no range check, so
            // zero or negative codes pass through unchanged.
            HrCode = hrCode;
            NCode = nCode;
        }

        #region "Serialization"

        private AgentOperationFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // These keys must match the ones written in GetObjectData. GetValue throws
            // SerializationException when a key is absent, so renaming either side stops stored
            // instances from being read.
            HrCode = (long) info.GetValue("HrCode", typeof(long));
            NCode = (int) info.GetValue("NCode", typeof(int));
        }

        /// <summary>
        /// Когда переопределено в производном классе, задает объект <see cref="SerializationInfo"/>
        /// со сведениями об исключении.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base call saves the message, stack trace and inner exception. Without it only
            // the two codes would survive a round trip.
            base.GetObjectData(info, context);
            info.AddValue("HrCode", HrCode);
            info.AddValue("NCode", NCode);
        }        

        #endregion

        /// <summary>
        /// Код ошибки от внешнего агента оплаты.
        /// </summary>
        [PublicAPI]
        public long HrCode { get; private set; }

        /// <summary>
        /// Код внутренней ошибки агента оплаты.
        /// </summary>
        [PublicAPI]
        public int NCode { get; private set; }
    }
#pragma warning restore 618
}
