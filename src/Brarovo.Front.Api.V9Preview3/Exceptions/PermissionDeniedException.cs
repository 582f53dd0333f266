using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, указывающее, что текущий сотрудник не имеет права совершать действия (проводить операции) над
    /// сущностями указанного типа.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public sealed class PermissionDeniedException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="PermissionDeniedException"/>.
        /// </summary>
        [PublicAPI]
        public PermissionDeniedException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="PermissionDeniedException"/>.
        /// </summary>
        /// <param name="codes">Список кодов перечисляемых прав доступа, при нарушении проверки которых возникло исключение.</param>
        /// <param name="localNames">Список локализованных кратких описаний прав доступа, проверяемых при возникновении исключения.</param>
        /// <param name="message">Сообщение об ошибке.</param>
        [PublicAPI]
        public PermissionDeniedException(string message, string[] codes = null, string[] localNames = null) : base(message)
        {
            // The arrays are kept by reference, not copied, so later changes made by the caller
            // show through Codes and LocalNames. Either array may be null, and their lengths are
            // not compared.
            Codes = codes;
            LocalNames = localNames;
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="PermissionDeniedException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public PermissionDeniedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"

        private PermissionDeniedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Null arrays written by GetObjectData come back as null. These keys must match the
            // ones written there.
            Codes = (string[])info.GetValue("Codes", typeof(string[]));
            LocalNames = (string[])info.GetValue("LocalNames", typeof(string[]));
        }

        /// <summary>
        /// Когда переопределено в производном классе, задает объект <see cref="SerializationInfo"/>
        /// со сведениями об исключении.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Null is written as is, so both keys are always present for the reading constructor.
            info.AddValue("Codes", Codes);
            info.AddValue("LocalNames", LocalNames);
        }

        #endregion

        /// <summary>
        /// Список кодов перечисляемых прав доступа, при нарушении проверки которых возникло исключение.
        /// </summary>
        [PublicAPI]
        public string[] Codes { get; private set; }

        /// <summary>
        /// Список локализованных кратких описаний прав доступа, проверяемых при возникновении исключения.
        /// </summary>
        [PublicAPI]
        public string[] LocalNames { get; private set; }
    }
}
