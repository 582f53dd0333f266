using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Transport.Exceptions;
using iikoTransport.CommandsService.Contracts.Front;
using iikoTransport.OrdersService.Contracts.Front.Outcoming;
using Order = iikoTransport.OrdersService.Contracts.Front.Outcoming.Order;
using iikoTransport.PublicApi.Contracts.Front;
using iikoTransport.SyncService.Contracts.Front;
using iikoTransport.TransportService.Contracts.Front;

namespace Brarovo.Front.Api.Transport.MessagesQueue {
    /// <summary>
    /// Менеджер очереди сообщений.
    /// </summary>
    public interface IMessagesQueueManager {
        /// <summary>
        /// Upload synchronization orders.
        /// </summary>
        void UploadOrdersSyncUpdate(
            IReadOnlyCollection<UpdateOrderRequest> deliveryOrders,
            IReadOnlyCollection<CreateOrderErrorRequest> errorInfos,
            Guid correlationId,
            string replyTo);

        /// <summary>
        /// Загружает заказ в очередь для отправки в Облако.
        /// </summary>
        /// <param name="order">Обновлённый заказ.</param>
        /// <param name="predefinedCorrelationId">Предопределённый id корреляции.</param>
        /// <param name="executionData">Данные исполнения заказа.</param>
        void UploadOrderUpdate(
            IDeliveryOrder order,
            Guid? predefinedCorrelationId = null, 
            Order.ExecutionData executionData = null);
        
        /// <summary>
        /// Загружает заказ в очередь для отправки в Облако.
        /// </summary>
        /// <param name="order">Обновлённый заказ.</param>
        /// <param name="predefinedCorrelationId">Предопределённый id корреляции.</param>
        /// <param name="executionData">Данные исполнения заказа.</param>
        void UploadOrderCreate(
            IDeliveryOrder order,
            Guid? predefinedCorrelationId = null,
            Order.ExecutionData executionData = null);

        /// <summary>
        /// Загружает в очередь для отправки в Облако данные об удалении доставки.
        /// </summary>
        /// <param name="order">Удаленный заказ.</param>
        void UploadOrderDelete(IDeliveryOrder order);

        /// <summary>
        /// Загружает в очередь для отправки в Облако данные об ошибке доставки.
        /// </summary>
        /// <param name="errorInfo">Информация об ошибке.</param>
        /// <param name="correlationId">Id корреляции.</param>
        void UploadOrderError(OrderErrorInfo errorInfo, Guid correlationId);

        /// <summary>
        /// Upload full order update result.
        /// </summary>
        /// <param name="orderUpdate">Actual order update.</param>
        /// <param name="errorInfo">Error description: requested by Cloud item update is not match front item.</param>
        /// <param name="updateId">Upload order update id.</param>
        /// <param name="correlationId">Upload order update correlation id.</param>
        void UploadFullOrderUpdateResult(UpdateOrderRequest orderUpdate, FullOrderUpdateError errorInfo, Guid updateId,
            Guid correlationId);

        /// <summary>
        /// Формирует сообщение для отправки SMS в Облако.
        /// </summary>
        /// <param name="phone">Телефон.</param>
        /// <param name="text">Текст СМС-сообщения.</param>
        void SendSms(string phone, string text);

        /// <summary>
        /// Загружает бронь в очередь для отправки в Облако.
        ///  </summary>
        /// <param name="reserve">Обновлённый бронь.</param>
        /// <param name="predefinedCorrelationId">Предопределённый id корреляции.</param>
        void UploadReserveUpdate(IReserve reserve, Guid? predefinedCorrelationId = null);

        /// <summary>
        /// Загружает в очередь для отправки в Облако данные об удалении брони.
        /// </summary>
        /// <param name="reserve">Удаленная бронь.</param>
        void UploadReserveDelete(IReserve reserve);

        /// <summary>
        /// Загружает в очередь для отправки в Облако данные об ошибке брони.
        /// </summary>
        /// <param name="errorInfo">Информация об ошибке.</param>
        /// <param name="correlationId">Id корреляции.</param>
        void UploadReserveError(ReserveErrorInfo errorInfo, Guid correlationId);

        /// <summary>
        /// Загружает заказ в столах в очередь для отправки в Облако.
        /// </summary>
        /// <param name="order">Обновлённый заказ.</param>
        /// <param name="predefinedCorrelationId">Предопределённый id корреляции.</param>
        void UploadTableOrderUpdate(IOrder order, Guid? predefinedCorrelationId = null);

        /// <summary>
        /// Загружает в очередь для отправки в Облако данные об удалении заказа в столах.
        /// </summary>
        /// <param name="order">Удалённый заказ.</param>
        void UploadTableOrderDelete(IOrder order);

        /// <summary>
        /// Загружает в очередь для отправки в Облако данные об ошибке заказа в столах.
        /// </summary>
        /// <param name="errorInfo">Информация об ошибке.</param>
        /// <param name="correlationId">Id корреляции.</param>
        void UploadTableOrderError(OrderErrorInfo errorInfo, Guid correlationId);

        /// <summary>
        /// Загружает заказ на кухне в очередь для отправки в Облако.
        /// </summary>
        /// <param name="order">Обновлённый заказ на кухне.</param>
        /// <param name="predefinedCorrelationId">Предопределённый id корреляции.</param>
        void UploadKitchenOrderUpdate(IKitchenOrder order, Guid? predefinedCorrelationId = null);

        /// <summary>
        /// Загружает в очередь для отправки в Облако данные об удалении заказа на кухне.
        /// </summary>
        /// <param name="order">Удалённый заказ на кухне.</param>
        void UploadKitchenOrderDelete(IKitchenOrder order);

        /// <summary>
        /// Загружает пользовательскую сессию в очередь для отправки в Облако.
        /// </summary>
        /// <param name="user">Пользователь.</param>
        /// <param name="roleId">Идентификатор роли.</param>
        void UploadUserSession(IUser user, Guid? roleId = null);

        /// <summary>
        /// Загружает полное обновление информации о доступных блюдах в Облако.
        /// </summary>
        /// <param name="remainingAmounts">Актуальные позиции, которые доступны для покупки.</param>
        void UploadStopListUpdateFull(
            IDictionary<ProductAndSize, 
            (decimal remainingAmount, DateTime? changeDateTime)> remainingAmounts);

        /// <summary>
        /// Загружает частичное обновление информации о доступных блюдах в Облако.
        /// </summary>
        /// <param name="addedOrChangedProducts">Позиции, которые были добавлены в стоп-лист или обновлены.</param>
        /// <param name="removedProducts">Позиции, которые были удалены из стоп-листа.</param>
        /// <param name="allProducts">Всё актуальное состояние стоп-листа.</param>
        void UploadStopListUpdateInc(
            IDictionary<ProductAndSize, (decimal remainingAmount, DateTime? changeDateTime)> addedOrChangedProducts,
            IDictionary<ProductAndSize, DateTime?> removedProducts,
            IDictionary<ProductAndSize, (decimal remainingAmount, DateTime? changeDateTime)> allProducts);
        
        /// <summary>
        /// Загружает проверку жизнеспособности терминальной группы в Облако.
        /// </summary>
        /// <param name="terminalsGroup">Группа терминалов.</param>
        /// <param name="messageExpiration">Время жизни сообщения.</param>
        void UploadTerminalGroupAlive(ITerminalsGroup terminalsGroup, TimeSpan messageExpiration);

        /// <summary>
        /// Загружает в очередь для отправки в Облако данные об невозможности обработки входящего заказа, 
        /// при этом мы не можем распарсить заказ и разобрать его запрошенный внешний идентификатор.
        /// </summary>
        /// <param name="correlationId">Id корреляции.</param>
        void EmergencyMode(Guid correlationId);

        /// <summary>
        /// Загружает в очередь для отправки в Облако, собранную информацию о группе терминалов
        /// </summary>
        /// <param name="response">Собранная информация</param>
        /// <param name="correlationId">Id корреляции.</param>
        /// <param name="replyTo">Очередь</param>
        void UploadTerminalGroupData(CollectTerminalGroupDataResponse response, Guid correlationId, string replyTo);

        /// <summary>
        /// Загружает в очередь для отправки в Облако обновленный статус изменения параметров
        /// </summary>
        /// <param name="correlationId">Id корреляции.</param>
        /// <param name="status">Как завершилась операция</param>
        void UploadChangeCommandStatus(Guid correlationId, CommandStatus status);

        /// <summary>
        /// Загружает в очередь для отправки в Облако статус команды создания доставки
        /// </summary>
        /// <param name="correlationId">Id корреляции.</param>
        /// <param name="status">Как завершилась операция</param>
        void UploadCreateDeliveryCommandStatus(Guid correlationId, CommandStatus status);

        /// <summary>
        /// Загружает в очередь для отправки в Облако сообщения об ивентах устаревания данных
        /// </summary>
        /// <param name="entityType">Тип сущности об изменениях которой идет сообщение</param>
        /// <param name="frontRevision">Актуальная ревизия этого объекта на фронте (может быть null)</param>
        /// <param name="correlationId">Id корреляции.</param>
        void NotifyEntityChanged(FrontSyncEntityType entityType, long? frontRevision, Guid correlationId);

        /// <summary>
        /// Even if order wasn't found on iikoFront we should answer by OrderNotFound error.
        /// </summary>
        /// <param name="orders">Orders to upload.</param>
        /// <param name="startRevision">Start revision.</param>
        /// <param name="correlationId">Request id.</param>
        void UploadOrderUpdates(IDeliveryOrder[] orders, long startRevision, Guid correlationId);

        /// <summary>
        /// Выгружает обновления только для одного доставочного заказа
        /// </summary>
        void UploadDeliveryOrderUpdate(Guid orderId, Guid correlationId);

        /// <summary>
        /// Uploads response from plugin to collect original logs of terminal group
        /// through <see cref="CollectedTerminalGroupFullLogsResponse"/>
        /// </summary>
        /// <param name="response">Terminal group logs from plugin</param>
        /// <param name="correlationId">Request id.</param>
        void UploadTerminalGroupFullLogs(CollectedTerminalGroupFullLogsResponse response, Guid correlationId);

        /// <summary>
        /// Загружает заезды в очередь для отправки в Облако.
        /// </summary>
        /// <param name="rides">Обновлённые заезды.</param>
        /// <param name="correlationId">Id корреляции.</param>
        /// <param name="startRevision">Начальная ревизия.</param>
        void UploadRideUpdates(Ride[] rides, long startRevision, Guid correlationId);

        /// <summary>
        /// Загружает в очередь для отправки в Облако данные об удалении заезда.
        /// </summary>
        /// <param name="ride">Удаленный заезд.</param>
        void UploadRideDelete(Ride ride);
        
        /// <summary>
        /// Выгружает обновлённые данные внешней интеграции заказов.
        /// </summary>
        /// <param name="orderId">Идентификатор заказа, к которому относятся данные.</param>
        /// <param name="externalData">Массив изменённых записей.</param>
        void UploadOrderExternalDataUpdated(Guid orderId, Order.ExternalData[] externalData);
        
        /// <summary>
        /// Выгружает список удалённых данных внешней интеграции заказов.
        /// </summary>
        /// <param name="orderId">Идентификатор заказа, к которому относятся данные.</param>
        /// <param name="keysToDelete">массив удалённых ключей.</param>
        void UploadOrderExternalDataDeleted(Guid orderId, string[] keysToDelete);

        /// <summary>
        /// Выгружает расширенную статистику чтений данных из фронта
        /// </summary>
        /// <param name="counters">Количество ошибок по типам.</param>
        void FrontCheckUpdatesError(Dictionary<FrontCheckUpdatesErrorType, int> counters);
    }
}
