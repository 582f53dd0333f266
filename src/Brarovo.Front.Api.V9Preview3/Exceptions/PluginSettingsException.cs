using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, бросаемое при ошибке настройки плагина
    /// </summary>
    [Serializable]
    [PublicAPI]
    public class PluginSettingsException : FrontApiException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="PluginSettingsException"/>.
        /// </summary>
        [PublicAPI]
        public PluginSettingsException()
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="PluginSettingsException"/>.
        /// </summary>
        /// <param name="messageFormat">Формат сообщения для <see cref="string.Format(string,object[])"/>.</param>
        /// <param name="args">Массив аргументов сообщения.</param>
        [PublicAPI]
        [StringFormatMethod("messageFormat")]
        public PluginSettingsException(string messageFormat, params object[] args)
            : base(string.Format(messageFormat, args))
        {
        }

        /// <summary>
        /// Создает новый экземпляр класса <see cref="PluginSettingsException"/>.
        /// </summary>
        /// <param name="message">Сообщение об ошибке.</param>
        /// <param name="innerException">Исключение, вызвавшее текущее исключение.</param>
        [PublicAPI]
        public PluginSettingsException(string message, Exception innerException) : base(message, innerException)
        {
        }

        #region "Serialization"

        /// <summary>
        /// The class adds no fields, so the base chain restores the message and inner exception in
        /// full. Only this class can call this constructor; the formatter reaches it by reflection.
        /// </summary>
        private PluginSettingsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
