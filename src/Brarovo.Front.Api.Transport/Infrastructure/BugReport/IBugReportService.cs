using System;
using iikoTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.Infrastructure.BugReport {
    /// <summary>
    /// Сервис отправки репортинга об ошибках iiko транспорта.
    /// </summary>
    public interface IBugReportService: IDisposable {
        /// <summary>
        /// Инициализация сервиса.
        /// </summary>
        void Init();

        /// <summary>
        /// Отправляет ошибку в облако для отсылки по емейлу.
        /// </summary>
        /// <param name="code">Тип ошибки.</param>
        /// <param name="errorType">Тип исключения.</param>
        void SendError(ReportErrorCode code, Type errorType = null);

        /// <summary>
        /// Обновляет параметры по которым определяется нужно ли отправлять отчет.
        /// </summary>
        /// <param name="bugReportParams">Параметры.</param>
        /// <param name="orgId">Идентификатор организации.</param>
        void UpdateParams(BugReportParams bugReportParams, Guid? orgId);
    }

    /// <summary>
    /// Тип отосланной ошибки.
    /// </summary>
    public enum ReportErrorCode {
        /// <summary>
        /// При рукопожатии транспортный сервис сказал, что передача настроек запрещена.
        /// </summary>
        HandshakeExchangeDisabled,

        /// <summary>
        /// При рукопожатии транспортный сервис сказал, что отпечаток сертификата плагина неверный.
        /// </summary>
        HandshakeInvalidFingerPrints,

        /// <summary>
        /// Транспортная служба вернула ошибку, что внешняя система с конфигурацией не найдена.
        /// </summary>
        HandshakeExternalSystemNotFound,

        /// <summary>
        /// Транспортная служба вернула не известную ошибку.
        /// </summary>
        HandshakeErrorUnknown
    }
}
