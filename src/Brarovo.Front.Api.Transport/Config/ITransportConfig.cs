using System;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.Transport.Config {
    /// <summary>
    /// Настройки транспорта.
    /// </summary>
    public interface ITransportConfig {
        /// <summary>
        /// Значение флага 'Включено' настройки 'Плагин транспорта'.
        /// </summary>
        bool PluginEnabled { get; }

        /// <summary>
        /// Интервал handshake.
        /// </summary>
        TimeSpan DefaultHandshakeInterval { get; }

        /// <summary>
        /// Минимальное разрешенное значение handshake.
        /// </summary>
        TimeSpan MinHandshakeInterval { get; }

        /// <summary>
        /// Максимальное разрешенное значение handshake.
        /// </summary>
        TimeSpan MaxHandshakeInterval { get; }

        /// <summary>
        /// Количество рукопожатий, после которых выполняется переподключение.
        /// </summary>
        int ReconnectHandshakeCount { get; }

        /// <summary>
        /// Группа терминалов, в которой работает плагин.
        /// </summary>
        ITerminalsGroup TerminalGroup { get; }

        /// <summary>
        /// Концепция, с которой работает плагин.
        /// </summary>
        IConception Conception { get; }

        /// <summary>
        /// Устанавливает uri для подключения к сервису транспорта.
        /// </summary>
        /// <param name="transportServiceUri">Uri сервиса транспорта.</param>
        void SetTransportServiceUri(string transportServiceUri);

        /// <summary>
        /// Устанавливает отпечатки сертификатов, по которым плагин должен авторизовывать сервис транспорта.
        /// </summary>
        /// <param name="fingerprints">Строка, содержащая отпечатки сертификатов.</param>
        void SetFingerprints(string fingerprints);

        /// <summary>
        /// Устанавливает URL сервиса репортинга об ошибках.
        /// </summary>
        /// <param name="url">URL сервиса репортинга.</param>
        void SetBugReportUrl(string url);

        /// <summary>
        /// Сохраняет идентификатор организации.
        /// </summary>
        /// <param name="organizationId">Идентификатор организации.</param>
        void SetOrganizationId(string organizationId);
        
        /// <summary>
        /// Таймаут подключения всего транспорта (плагин + консоль)
        /// </summary>
        int ConnectionTimeoutMs { get; }
        
        /// <summary>
        /// Значение таймера задающего периодичность попыток переподключиться при проблемах со связью
        /// </summary>
        TimeSpan NetworkRecoveryInterval { get; }

        /// <summary>
        /// Включен ли режим запуска обработки ио в BackgroundThreads
        /// </summary>
        bool UseBackgroundThreadsForIo { get; }
        
        /// <summary>
        /// Время хранения SMS-сообщений.
        /// </summary>
        TimeSpan SmsTimeToLive { get; }
        
        /// <summary>
        /// Время периода для отсылки оповещений об ошибках транспорта
        /// </summary>
        TimeSpan BugReportNotifierForSpecifyExceptionIntervalMinutes { get; }
        
        /// <summary>
        /// Максимальный размер очереди сообщений.  
        /// </summary>
        int MessagesDbMaxSizeMb { get; }
        
        /// <summary>
        /// Url для отправки ошибок.
        /// </summary>
        string BugReportUrl { get; }

        /// <summary>
        /// Uri сервиса транспорта.
        /// </summary>
        string TransportServiceUri { get; }

        /// <summary>
        /// Строка, содержащая отпечатки сертификатов.
        /// </summary>
        string Fingerprints { get; }
        
        /// <summary>
        /// Максимальный размер входящего сообщения(rmq команды и запросы)
        /// </summary>
        int MaxRmqMessageSizeBytes { get; }

        /// <summary>
        /// Максимальная длина тела сообщения(rmq команды и запросы) при логировании
        /// </summary>
        int MaxLoggingMessageBodyLength { get; }

        /// <summary>
        /// URL сервиса репортинга об ошибках.
        /// </summary>
        string BugReporterUrl { get; }

        /// <summary>
        /// Идентификатор организации.
        /// </summary>
        string OrganizationId { get; }

    }

}
