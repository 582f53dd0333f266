using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>Исключение, бросаемое при попытке вызвать блок внешней логики, который находится в некорректном состоянии.
    /// Например, некорректно задана конфигурация, обращение по недопустимому пути или с недопустимыми параметрами.</summary>
    [Serializable]
    public sealed class ExternalOperationCallingException : ExternalOperationFailedException
    {
        /// <summary>
        ///     Конструктор.
        /// </summary>
        /// <param name="reason">Причина исключения.</param>
        /// <param name="message">Сообщение.</param>
        [PublicAPI]
        public ExternalOperationCallingException(ExternalOperationCallingExceptionReason reason, string message)
            : base(message)
        {
            // reason is stored with no check that it is a defined enum value, so any integer cast
            // to the enum is kept.
            Reason = reason;
        }

        #region "Serialization"

        private ExternalOperationCallingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The enum is written boxed and read back with its type. A missing "Reason" key throws
            // SerializationException, so this key must match GetObjectData.
            Reason = (ExternalOperationCallingExceptionReason) info.GetValue("Reason",
                typeof(ExternalOperationCallingExceptionReason));
        }

        /// <summary>
        /// Когда переопределено в производном классе, задает объект <see cref="SerializationInfo"/>
        /// со сведениями об исключении.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Reason", Reason);
        }

        #endregion

        /// <summary>
        /// Причина исключения, указывающая на некорректность вызова.
        /// </summary>
        [PublicAPI]
        public ExternalOperationCallingExceptionReason Reason { get; private set; }
    }
}
