using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq.SqlClient;
using System.Data.SqlServerCe;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using iikoTransport.CommandsService.Contracts.Front;
using iikoTransport.EmployeesService.Contracts.Front;
using iikoTransport.EmployeesService.Contracts.Front.FromFront;
using iikoTransport.OrdersService.Contracts.Front.Outcoming;
using Order = iikoTransport.OrdersService.Contracts.Front.Outcoming.Order;
using iikoTransport.ProductsUpdateService.Contracts.Front;
using iikoTransport.PublicApi.Contracts.Front;
using iikoTransport.SyncService.Contracts.Front;
using iikoTransport.TransportService.Contracts.Front;
using iikoTransport.Utils;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.Infrastructure.Notifications;
using Brarovo.Front.Api.Transport.Rides;
using Brarovo.Front.Api.Transport.TableOrders;
using Brarovo.Front.Api.Transport.TranportConverters;

namespace Brarovo.Front.Api.Transport.MessagesQueue {
    /// <summary>
    /// Управляет очередью сообщений на отправку в iiko cloud.
    /// Сначала сохраняет сообщение в локальном хранилище, потом ставит их в задачу на отправку.
    /// </summary>
    public sealed class MessagesQueueManager : IMessagesQueueManager, IDisposable {
        private const string DbName = "Messages.sdf";

        /// <summary>
        /// Guards every MessageStorageContext use, changes to scheduledMessages and the disposed
        /// checks; OnMessageToAdd, CompleteMessage, the stop-list methods and Dispose all take it.
        /// </summary>
        private readonly object lockObject = new object();
        private readonly IDbConnection connection;
        /// <summary>
        /// In-memory mirror of the stored, unsent non-temporary messages in send order. Only the
        /// drain loop removes items, always from the head. The field is replaced wholesale when
        /// stop-list messages are squashed.
        /// </summary>
        private ConcurrentQueue<Message> scheduledMessages;

        /// <summary>
        /// Every new message, and the null "tick" from the timer, passes through this subject so
        /// that storage happens on one thread in arrival order.
        /// </summary>
        private readonly Subject<Message> requestToAdd = new Subject<Message>();
        /// <summary>
        /// Monitor used by Dispose to wait until OnAddCompleted signals that the subject has
        /// delivered its completion on the event loop.
        /// </summary>
        private readonly object requestToAddCompleted = new Object();
        private readonly IDisposable requestToAddSubscription;
        private readonly EventLoopScheduler requestToAddScheduler = new EventLoopScheduler();

        private readonly IDisposable timerSubscription;

        private readonly CancellationTokenSource stopTokenSource = new CancellationTokenSource();
        private bool disposed;
        /// <summary>
        /// 0 when no drain loop is running and 1 while one is; switched with Interlocked so that at
        /// most one TryProcessRequests loop sends queued messages at a time.
        /// </summary>
        private int processRequestsInProgress;

        private ICloudMessageSender messageSender;

        /// <summary>
        /// Threshold on stored stop-list messages above which an incremental stop-list update is
        /// replaced by a full one.
        /// </summary>
        private const int CriticalExistingMessagesCount = 500;

        private readonly EntitiesToUpdate entitiesToUpdate;

        /// <summary>
        /// Opens or creates the message database, loads unsent messages into the queue, then wires
        /// up the add pipeline and the timer. If the database had to be recreated, the queue starts
        /// empty and the exception is reported instead of thrown.
        /// </summary>
        public MessagesQueueManager(EntitiesToUpdate entitiesToUpdate) {
            PluginContextEx.Log.Info("Creating MessagesQueueManager.");

            this.entitiesToUpdate = entitiesToUpdate;
            
            string dbFullName = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), DbName);
            // FlushInterval is in seconds, so committed changes reach the file within about a
            // second. MaxDatabaseSize is taken from configuration in megabytes.
            SqlCeConnectionStringBuilder connectionStringBuilder = new SqlCeConnectionStringBuilder {
                DataSource = dbFullName,
                PersistSecurityInfo = false,
                FileMode = "Shared Read",
                FlushInterval = 1,
                MaxDatabaseSize = PluginContextEx.Config.MessagesDbMaxSizeMb
            };
            try {
                connection = new SqlCeConnection(connectionStringBuilder.ToString());
                using (MessageStorageContext dataContext = GetDataContext()) {
                    dataContext.CreateDbIfNeeded();
                    dataContext.UpdateDbIfNeed();
                    PluginContextEx.Log.Info("Start loading saved messages.");
                    // The queue is seeded in the order LoadAllNotSentMessages returns, so messages
                    // left from a previous run are sent before anything added later.
                    scheduledMessages = new ConcurrentQueue<Message>(dataContext.LoadAllNotSentMessages());
                    PluginContextEx.Log.Info($"Saved messages loaded: {scheduledMessages.Count}.");
                }
            }
            catch (DatabaseRecreatedException ex) {
                scheduledMessages = new ConcurrentQueue<Message>();
                PluginContextEx.BugReportNotifier.SendMessage(ex, ReportExceptionType.LaunchingException);
            }

            // ObserveOn the dedicated EventLoopScheduler means OnMessageToAdd never runs
            // concurrently with itself. OnAddCompleted runs on the same thread after every message
            // already pushed.
            requestToAddSubscription =
                requestToAdd
                    .ObserveOn(requestToAddScheduler)
                    .Subscribe(OnMessageToAdd, OnAddCompleted);
            // Fires immediately and then every minute, pushing a null message. This restarts the
            // drain loop for stored messages even when nothing new is added.
            timerSubscription = Observable.Timer(TimeSpan.Zero, TimeSpan.FromMinutes(1)).Subscribe(_ => OnTimer());

            PluginContextEx.Log.Info("MessagesQueueManager created.");
        }

        /// <summary> Устанавливает задачу облачного провайдера, которая будет используется для отправки сообщений. </summary>
        public void SetMessageSender(ICloudMessageSender newMessageSender) {
            // Until a sender is set, or while it reports not ready, the drain loop keeps sleeping
            // and retrying instead of dropping messages.
            messageSender = newMessageSender;
        }

        private MessageStorageContext GetDataContext() {
            return new MessageStorageContext(connection);
        }

        #region IDisposable Logic

        /// <summary>
        /// The unlocked disposed check is only a fast path; the check is repeated under lockObject
        /// before any teardown.
        /// </summary>
        public void Dispose() {
            if (disposed) {
                return;
            }
            lock (lockObject) {
                if (disposed) {
                    return;
                }
                // Cancelling first stops running drain loops at their next iteration and keeps new
                // task starts from running.
                stopTokenSource.Cancel();
                timerSubscription.Dispose();
                // requestToAddCompleted is locked before OnCompleted is raised. OnAddCompleted
                // must acquire the same lock to pulse, so the pulse cannot happen before
                // Monitor.Wait starts listening.
                lock (requestToAddCompleted) {
                    requestToAdd.OnCompleted();
                    // The event loop stores the messages queued before completing, which takes lockObject.
                    Monitor.Exit(lockObject);
                    try {
                        Monitor.Wait(requestToAddCompleted);
                    } finally {
                        // lockObject is re-entered before the finally completes, so the rest of
                        // the teardown and the release at the end of the lock block stay balanced.
                        Monitor.Enter(lockObject);
                    }
                }
                // The subscription and scheduler are disposed only after the completion has been
                // observed, so no pending add is lost with the event-loop thread.
                requestToAddSubscription.Dispose();
                requestToAddScheduler.Dispose();
                requestToAdd.Dispose();
                if (connection != null) {
                    if (connection.State == ConnectionState.Open) {
                        connection.Close();
                    }
                    connection.Dispose();
                }
                disposed = true;
            }
        }

        #endregion

        #region Queue processing

        /// <summary>
        /// Runs on the event-loop thread after every earlier message has been handled, then wakes
        /// the Dispose call waiting on requestToAddCompleted.
        /// </summary>
        private void OnAddCompleted() {
            PluginContextEx.Log.Info("Subject requestToAdd completed.");
            lock (requestToAddCompleted) {
                Monitor.Pulse(requestToAddCompleted);
            }
        }

        /// <summary>
        /// Timer callback; the null it pushes is not stored and only makes OnMessageToAdd start a
        /// drain task.
        /// </summary>
        private void OnTimer() {
            if (disposed) {
                return;
            }
            lock (lockObject) {
                if (disposed) {
                    return;
                }
                // Send empty message to handle timer
                PluginContextEx.Log.Info("Start adding new empty task by timer.");
                requestToAdd.OnNext(null);
            }
        }

        /// <summary>
        /// Single entry point used by all the upload methods. It throws ObjectDisposedException
        /// after disposal instead of pushing into a completed subject.
        /// </summary>
        private void ScheduleNewMessage(Message message) {
            if (message == null) {
                throw new ArgumentNullException(nameof(message));
            }
            lock (lockObject) {
                if (disposed) {
                    throw new ObjectDisposedException(nameof(MessagesQueueManager));
                }

                requestToAdd.OnNext(message);
            }
        }

        /// <summary>
        /// Runs serially on the event-loop thread. A non-temporary message is written to the
        /// database first and queued in memory second. A temporary message gets its own send task
        /// and is never stored. Every call, including the timer's null, ends by starting a drain
        /// attempt.
        /// </summary>
        private void OnMessageToAdd(Message message) {
            if (message != null) {
                if (!message.IsTemporary) {
                    lock (lockObject) {
                        try {
                            PluginContextEx.Log.Info($"Schedule new message: {message}.");
                            using (MessageStorageContext dataContext = GetDataContext()) {
                                // Deduplication for entity-change notifications: if an unsent
                                // stored message already carries the same RevisionEntityType, the
                                // new one is dropped. For example, two changes of one entity type
                                // before the first notification is sent produce one stored
                                // message. The early return still passes through the finally of
                                // using, and the drain task below is still started.
                                if (message.RevisionEntityType != null) {
                                    if (dataContext.Messages.FirstOrDefault(msg => msg.RevisionEntityType == message.RevisionEntityType) != null) {
                                        return;
                                    }
                                }
                                dataContext.ScheduleNewMessage(message);
                                dataContext.SubmitChanges();
                            }
                            // The message is queued only after SubmitChanges succeeds, so the
                            // queue never holds a message that is not in the database. If the
                            // database was recreated it is not queued at all.
                            scheduledMessages.Enqueue(message);
                            PluginContextEx.Log.Info($"Scheduled messages: {scheduledMessages.Count}.");
                        }
                        catch (DatabaseRecreatedException ex) {
                            PluginContextEx.BugReportNotifier.SendMessage(ex, ReportExceptionType.UnhandledException);
                        }
                    }
                } else {
                    // A temporary message makes a single pass through ProcessRequests. If the
                    // sender is not ready or publishing throws, the message is not retried.
                    Task.Factory.StartNew(() => ProcessRequests(message), stopTokenSource.Token);
                }
            }
            // LongRunning because the drain loop can block on Thread.Sleep for a long time while
            // the sender is unavailable. Extra tasks exit at once on the CompareExchange in
            // TryProcessRequests.
            Task.Factory.StartNew(TryProcessRequests, stopTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private void TryProcessRequests() {
            // Sets the flag to 1 only if it was 0; a second caller sees 1 and returns, leaving the
            // running loop to pick up its message.
            if (Interlocked.CompareExchange(ref processRequestsInProgress, 1, 0) == 1) {
                return;
            }
            try {
                Message message;
                // Peeks instead of dequeuing so the head stays in place until CompleteMessage
                // removes it. A failed send therefore retries the same message, keeping order.
                // Because ProcessRequests always returns true, the loop ends only on cancellation
                // or an empty queue.
                do {
                    if (stopTokenSource.Token.IsCancellationRequested) {
                        return;
                    }
                    if (!scheduledMessages.TryPeek(out message)) {
                        return;
                    }
                } while (ProcessRequests(message));
            } finally {
                // Reset in finally so that an exception or an early return never leaves the flag
                // stuck at 1, which would block every later drain.
                Interlocked.Exchange(ref processRequestsInProgress, 0);
            }
        }

        /// <summary>
        /// Makes one send attempt, waiting 5 seconds when the sender is missing, not ready or the
        /// attempt throws. Any exception from PublishMessage or CompleteMessage is logged, not
        /// propagated.
        /// </summary>
        private bool ProcessRequests(Message message) {
            TimeSpan pauseTime = TimeSpan.FromSeconds(5.0d);

            if (messageSender == null || !messageSender.IsReady) {
                PluginContextEx.Log.Debug($"No Cloud API connection available, retry in {pauseTime.TotalMilliseconds} ms.");
                Thread.Sleep(pauseTime);
                return true;
            }

            try {
                messageSender.PublishMessage(message);
                // Runs only if PublishMessage did not throw, so a message is removed from storage
                // only after it was handed to the sender.
                CompleteMessage(message);
            } catch (Exception ex) {
                PluginContextEx.Log.Error("Operation failed.", ex);
                Thread.Sleep(pauseTime);
            }

            return true;
        }

        /// <summary>
        /// Deletes the message row by Id, then, for stored messages, removes it from the head of
        /// the queue. The head-Id check relies on the drain loop being the only caller for stored
        /// messages and always passing the current head.
        /// </summary>
        private void CompleteMessage(Message message) {
            if (message == null) {
                throw new ArgumentNullException(nameof(message));
            }

            lock (lockObject) {
                try {
                    PluginContextEx.Log.Info($"Complete message: {message}.");
                    using (MessageStorageContext dataContext = GetDataContext()) {
                        // No row is found for temporary messages, so for them nothing is deleted.
                        var dbMessage = dataContext.Messages.SingleOrDefault(msg => msg.Id == message.Id);
                        if (dbMessage != null) {
                            dataContext.Messages.DeleteOnSubmit(dbMessage);
                            dataContext.SubmitChanges();
                        }
                    }
                    PluginContextEx.Log.Info($"Completed message: {message}.");
                }
                catch (DatabaseRecreatedException ex) {
                    PluginContextEx.BugReportNotifier.SendMessage(ex, ReportExceptionType.UnhandledException);
                }
            }
            Message deliveredMessage;
            if (!message.IsTemporary) {
                lock (lockObject) {
                    // Peek, Id comparison and dequeue run under lockObject so the stop-list squash
                    // cannot replace the queue between them. Any mismatch throws, and
                    // ProcessRequests logs it.
                    if (!scheduledMessages.TryPeek(out deliveredMessage) || deliveredMessage.Id != message.Id || !scheduledMessages.TryDequeue(out deliveredMessage)) {
                        string errorText = $"Message [{message}] not found in queue.";
                        PluginContextEx.Log.Error(errorText);
                        throw new InvalidOperationException(errorText);
                    }
                }
            }
        }

        #endregion

        #region Sending messages methods

        #region Delivery orders

        /// <summary>
        /// Builds a reply message: the route is null and replyTo carries the destination, and
        /// correlationId ties it to the request being answered.
        /// </summary>
        public void UploadOrdersSyncUpdate(IReadOnlyCollection<UpdateOrderRequest> deliveryOrders, IReadOnlyCollection<CreateOrderErrorRequest> errorInfos, Guid correlationId, string replyTo) {
            if (deliveryOrders == null) {
                throw new System.ArgumentNullException(nameof(deliveryOrders));
            }
            if (errorInfos == null) {
                throw new System.ArgumentNullException(nameof(errorInfos));
            }
            if (replyTo == null) {
                throw new System.ArgumentNullException(nameof(replyTo));
            }

            String jsonMessage = new MobileOrdersSyncResponse(
                deliveryOrders,
                errorInfos).ToJson();
            Message message = new Message(jsonMessage, null, correlationId, null, replyTo);
            ScheduleNewMessage(message);
        }

        /// <summary>
        /// Shared by the order create and update methods, which differ only in the route passed in.
        /// A new correlation id is made when none is supplied.
        /// </summary>
        private void UploadOrder(IDeliveryOrder order, String routeName, Guid? predefinedCorrelationId = null, Order.ExecutionData executionData = null) {
            if (order == null) {
                throw new ArgumentNullException(nameof(order));
            }
            Guid correlationId = predefinedCorrelationId ?? Guid.NewGuid();
            UpdateOrderRequest frontOrder = TransportOrdersConverter.FrontOut.Convert(order, executionData);
            PluginContextEx.Log.Info($"ResulSum after converting: {frontOrder.Sum}");
            String jsonMessage = frontOrder.ToJson();

            Message message = new Message(jsonMessage, routeName, correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadOrderUpdate(IDeliveryOrder order, Guid? predefinedCorrelationId = null, Order.ExecutionData executionData = null) {
            this.UploadOrder(order, "Orders/SaveOrder", predefinedCorrelationId, executionData);
        }

        public void UploadOrderCreate(IDeliveryOrder order, Guid? predefinedCorrelationId = null, Order.ExecutionData executionData = null) {
            this.UploadOrder(order, "Orders/OrderCreated", predefinedCorrelationId, executionData);
        }

        #endregion

        #region Common

        /// <summary>
        /// When entity changes go over HTTP, the notification is pushed through entitiesToUpdate
        /// and bypasses this queue. Otherwise the message carries entityType as its
        /// RevisionEntityType, which enables the deduplication in OnMessageToAdd.
        /// </summary>
        public void NotifyEntityChanged(FrontSyncEntityType entityType, Int64? frontRevision, Guid correlationId) {
            if (entitiesToUpdate.SendOverHttp) {
                entitiesToUpdate.PushNotification(entityType, frontRevision);
            } else {
                NotifyEntityChangedRequest notifyRequest = new NotifyEntityChangedRequest(entityType, frontRevision, false);
                String jsonMessage = notifyRequest.ToJson();
                Message message = new Message(jsonMessage, "Sync/NotifyEntityChanged", correlationId, entityType, "");
                ScheduleNewMessage(message);
            }
        }

        #endregion

        #region Delivery

        public void UploadOrderUpdates(IDeliveryOrder[] orders, Int64 startRevision, Guid correlationId) {
            if (orders == null) {
                throw new ArgumentNullException(nameof(orders));
            }
            SaveOrderUpdatesRequest ordersRequest = TransportOrdersConverter.FrontOut.Convert(orders, startRevision);
            String jsonMessage = ordersRequest.ToJson();
            Message message = new Message(jsonMessage, "Orders/SaveOrderUpdates", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadDeliveryOrderUpdate(Guid orderId, Guid correlationId) {
            // The fetched order is sent through UploadOrderUpdate with the caller's correlationId
            // used as the predefined one.
            IDeliveryOrder order = PluginContext.Operations.GetRequiredDeliveryOrder(orderId);
            this.UploadOrderUpdate(order, correlationId, null);
        }

        public void UploadRideUpdates(Ride[] rides, Int64 startRevision, Guid correlationId) {
            if (rides == null) {
                throw new System.ArgumentNullException(nameof(rides));
            }
            SaveRidesRequest ridesRequest = RidesConverter.Convert(rides, startRevision, false);
            string jsonMessage = ridesRequest.ToJson();
            Message message = new Message(jsonMessage, "Rides/SaveRides", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadRideDelete(Ride ride) {
            if (ride == null) {
                throw new System.ArgumentNullException(nameof(ride));
            }
            var correlationId = Guid.NewGuid();
            // Same route and converter as UploadRideUpdates, but for one ride at its own revision
            // and with the converter's last argument set to true.
            SaveRidesRequest saveRidesRequest = RidesConverter.Convert(new[] { ride }, ride.Revision, true);
            String jsonMessage = saveRidesRequest.ToJson();
            Message message = new Message(jsonMessage, "Rides/SaveRides", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadOrderDelete(IDeliveryOrder order) {
            if (order == null) {
                throw new ArgumentNullException(nameof(order));
            }
            var correlationId = Guid.NewGuid();
            // Only the order id, the converted terminal group and the current UTC time are sent,
            // not the order contents.
            DeleteOrderRequest orderDeletedRequest = new DeleteOrderRequest(order.Id, TransportOrdersConverter.FrontOut.Convert(PluginContextEx.Config.TerminalGroup), DateTime.UtcNow.ToUnixTime());
            String jsonMessage = orderDeletedRequest.ToJson();
            Message message = new Message(jsonMessage, "Orders/SetOrderDeleted", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadOrderError(OrderErrorInfo errorInfo, Guid correlationId) {
            if (errorInfo == null) {
                throw new System.ArgumentNullException(nameof(errorInfo));
            }
            var errorRequest = TransportOrdersConverter.FrontOut.Convert(errorInfo);
            String jsonMessage = errorRequest.ToJson();
            Message message = new Message(jsonMessage, "Orders/SetOrderError", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadFullOrderUpdateResult(UpdateOrderRequest orderUpdate, FullOrderUpdateError errorInfo, Guid updateId, Guid correlationId) {
            // A null errorInfo is passed on as a null error, so the same route carries both
            // successful and failed full updates.
            global::iikoTransport.OrdersService.Contracts.Front.Outcoming.Errors.FullOrderUpdateError convertedError = errorInfo != null ? TransportOrdersConverter.FrontOut.Convert(errorInfo) : null;
            SaveFullOrderUpdateRequest fullOrderUpdate = new SaveFullOrderUpdateRequest(updateId, orderUpdate, convertedError);
            String jsonMessage = fullOrderUpdate.ToJson();
            Message message = new Message(jsonMessage, "Orders/SaveFullOrderUpdate", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        #endregion

        #region Hall orders

        public void SendSms(string phone, string text) {
            if (phone == null) {
                throw new ArgumentNullException(nameof(phone));
            }
            if (text == null) {
                throw new ArgumentNullException(nameof(text));
            }
            Guid correlationId = Guid.NewGuid();
            SendSmsRequest smsRequest = new SendSmsRequest(correlationId, phone, text, PluginContextEx.Config.TerminalGroup.Id);
            String jsonMessage = smsRequest.ToJson();
            // Expiration is the configured SMS time-to-live converted to whole milliseconds in an
            // int.
            Message message = new Message(jsonMessage, "Orders/SendSms", correlationId, null, "") {
                Expiration = (int)PluginContextEx.Config.SmsTimeToLive.TotalMilliseconds
            };
            ScheduleNewMessage(message);
        }

        #endregion

        #region Reserves

        public void UploadReserveUpdate(IReserve reserve, Guid? predefinedCorrelationId = null) {
            if (reserve == null) {
                throw new ArgumentNullException(nameof(reserve));
            }
            Guid correlationId = predefinedCorrelationId ?? Guid.NewGuid();
            UpdateReserveRequest reserveUpdate = TransportOrdersConverter.FrontOut.Convert(reserve);
            string jsonMessage = reserveUpdate.ToJson();
            Message message = new Message(jsonMessage, "Orders/SaveReserve", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadReserveDelete(IReserve reserve) {
            if (reserve == null) {
                throw new ArgumentNullException(nameof(reserve));
            }
            var correlationId = Guid.NewGuid();
            DeleteReserveRequest reserveDeleted = new DeleteReserveRequest(reserve.Id, TransportOrdersConverter.FrontOut.Convert(PluginContextEx.Config.TerminalGroup), DateTime.UtcNow.ToUnixTime());
            string jsonMessage = reserveDeleted.ToJson();
            Message message = new Message(jsonMessage, "Orders/SetReserveDeleted", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadReserveError(ReserveErrorInfo errorInfo, Guid correlationId) {
            if (errorInfo == null) {
                throw new System.ArgumentNullException(nameof(errorInfo));
            }
            var errorRequest = TransportOrdersConverter.FrontOut.Convert(errorInfo);
            string jsonMessage = errorRequest.ToJson();
            Message message = new Message(jsonMessage, "Orders/SetReserveError", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        #endregion

        #region Table orders

        public void UploadTableOrderUpdate(IOrder order, Guid? predefinedCorrelationId = null) {
            if (order == null) {
                throw new System.ArgumentNullException(nameof(order));
            }
            var correlationId = predefinedCorrelationId ?? Guid.NewGuid();
            UpdateTableOrderRequest orderUpdate = TransportOrdersConverter.FrontOut.Convert(order);
            string jsonMessage = orderUpdate.ToJson();
            Message message = new Message(jsonMessage, "Orders/SaveTableOrder", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadTableOrderDelete(IOrder order) {
            if (order == null) {
                throw new ArgumentNullException(nameof(order));
            }
            var correlationId = Guid.NewGuid();
            DeleteOrderRequest orderDeletedRequest = new DeleteOrderRequest(order.Id, TransportOrdersConverter.FrontOut.Convert(PluginContextEx.Config.TerminalGroup), DateTime.UtcNow.ToUnixTime());
            String jsonMessage = orderDeletedRequest.ToJson();
            Message message = new Message(jsonMessage, "Orders/SetTableOrderDeleted", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadTableOrderError(OrderErrorInfo errorInfo, Guid correlationId) {
            if (errorInfo == null) {
                throw new System.ArgumentNullException(nameof(errorInfo));
            }
            var errorRequest = TransportOrdersConverter.FrontOut.Convert(errorInfo);
            String jsonMessage = errorRequest.ToJson();
            Message message = new Message(jsonMessage, "Orders/SetTableOrderError", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        #endregion

        #region Kitchen orders

        public void UploadKitchenOrderUpdate(IKitchenOrder order, Guid? predefinedCorrelationId = null) {
            if (order == null) {
                throw new System.ArgumentNullException(nameof(order));
            }
            var correlationId = predefinedCorrelationId ?? Guid.NewGuid();
            Guid? externalOrderId = null;
            Guid? stornedOrderId = null;
            try {
                // A kitchen order with no type or a common order type is linked to a hall order;
                // any other type is looked up as a delivery order. Both branches read the external
                // id and the storned-order id.
                if ((order.OrderType is null) || (order.OrderType.OrderServiceType == OrderServiceTypes.CommonOrder)) {
                    IOrder baseOrder = PluginContext.Operations.GetOrderById(order.BaseOrderId);
                    externalOrderId = baseOrder.TryGetExternalId();
                    stornedOrderId = baseOrder.StornedOrderId;
                } else {
                    IDeliveryOrder baseOrder = PluginContext.Operations.GetDeliveryOrderById(order.BaseOrderId);
                    externalOrderId = baseOrder.DeliveryId;
                    stornedOrderId = baseOrder.StornedOrderId;
                }
            } catch (Brarovo.Front.Api.Exceptions.EntityNotFoundException) {
                // If the base order is missing, both ids stay null and the kitchen order is still
                // sent without them.
                PluginContextEx.Log.Info("Kitchen order base order not found. Skip retrieving base order data.");
            }

            var orderUpdate = TransportOrdersConverter.FrontOut.Convert(order, externalOrderId, stornedOrderId);
            string jsonMessage = orderUpdate.ToJson();
            Message message = new Message(jsonMessage, "Orders/SaveKitchenOrder", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadKitchenOrderDelete(IKitchenOrder order) {
            if (order == null) {
                throw new ArgumentNullException(nameof(order));
            }
            var correlationId = Guid.NewGuid();
            DeleteOrderRequest orderDeletedRequest = new DeleteOrderRequest(order.Id, TransportOrdersConverter.FrontOut.Convert(PluginContextEx.Config.TerminalGroup), DateTime.UtcNow.ToUnixTime());
            String jsonMessage = orderDeletedRequest.ToJson();
            Message message = new Message(jsonMessage, "Orders/SetKitchenOrderDeleted", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        #endregion

        public void UploadOrderExternalDataUpdated(Guid orderId, Order.ExternalData[] externalData) {
            if (externalData == null) {
                throw new ArgumentNullException(nameof(externalData));
            }
            Guid correlationId = Guid.NewGuid();
            SaveOrderExternalDataUpdatedRequest request = new SaveOrderExternalDataUpdatedRequest(orderId, externalData);
            string jsonMessage = request.ToJson();
            Message message = new Message(jsonMessage, "Orders/SaveOrderExternalDataUpdated", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadOrderExternalDataDeleted(Guid orderId, String[] keysToDelete) {
            if (keysToDelete == null) {
                throw new ArgumentNullException(nameof(keysToDelete));
            }
            Guid correlationId = Guid.NewGuid();
            SaveOrderExternalDataDeletedRequest request = new SaveOrderExternalDataDeletedRequest(orderId, keysToDelete);
            string jsonMessage = request.ToJson();
            Message message = new Message(jsonMessage, "Orders/SaveOrderExternalDataDeleted", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        public void UploadUserSession(IUser user, Guid? roleId = null) {
            if (user == null) {
                throw new ArgumentNullException(nameof(user));
            }
            Guid correlationId = Guid.NewGuid();

            EmployeeSessionUpdateRequest sessionUpdate = new EmployeeSessionUpdateRequest(terminalGroup: TransportEmployeesConverter.Convert(PluginContextEx.Config.TerminalGroup),
                employee: TransportEmployeesConverter.Convert(user),
                isCurrentlyInSession: user.IsSessionOpen,
                updateTime: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                roleId: roleId
            );
            String jsonMessage = sessionUpdate.ToJson();
            // The message expires at 03:00 local time of the next day. For example, at 22:00 the
            // span is 5 hours, giving an Expiration of 18,000,000 ms.
            var timeToNextUpdate = DateTime.Now.Date.AddDays(1).AddHours(3) - DateTime.Now;
            Message message = new Message(jsonMessage, "Employees/UpdateEmployeeSession", correlationId, null, "") {
                Expiration = (int)timeToNextUpdate.TotalMilliseconds
            };
            ScheduleNewMessage(message);
        }

        #region Products stopLists

        /// <summary>
        /// Sends the full set of remaining amounts, skipping inactive products. When more than 10
        /// messages are queued, it first deletes every stored stop-list message and reloads the
        /// queue from the database. The new full update replaces them.
        /// </summary>
        public void UploadStopListUpdateFull(IDictionary<ProductAndSize, (decimal remainingAmount, DateTime? changeDateTime)> remainingAmounts) {
            if (remainingAmounts == null) {
                throw new System.ArgumentNullException(nameof(remainingAmounts));
            }

            Guid correlationId = Guid.NewGuid();
            var remainingAmountItems = remainingAmounts
                .Where((remainingAmount) => remainingAmount.Key.Product.IsActive)
                .Select(x => StopListItem.CreateRemaining(TransportProductsConverter.Convert(x.Key), x.Value.remainingAmount, x.Value.changeDateTime?.ToUniversalTime()))
                .ToArray();

            StopListUpdateRequest stopListUpdateRequest = new StopListUpdateRequest(true, remainingAmountItems, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            string jsonMessage = stopListUpdateRequest.ToJson();
            Message message = new Message(jsonMessage, "Products/UpdateStopLists", correlationId, null, "");

            // Count() enumerates the concurrent queue; the check is made outside lockObject, so it
            // is only an approximate trigger.
            if (scheduledMessages.Count() > 10) {
                PluginContextEx.Log.Info("Starting to squash stopLists messages");
                lock (lockObject) {
                    try {
                        using (MessageStorageContext dataContext = GetDataContext()) {
                            // The LIKE pattern contains no wildcards, so it matches only rows
                            // whose route is exactly the stop-list route.
                            var stopListMessages = dataContext.Messages.Where(msg => SqlMethods.Like(msg.Route, "Products/UpdateStopLists")).ToList();
                            if (stopListMessages.Any()) {
                                PluginContextEx.Log.Info("Squashing messages: " + String.Join(",", stopListMessages.Select(m => m.Id)) + ".");
                                dataContext.Messages.DeleteAllOnSubmit(stopListMessages);
                                dataContext.SubmitChanges();
                                // The queue is rebuilt from the database so the deleted stop-list
                                // messages disappear from memory too. The drain loop's current
                                // head may have been one of them.
                                scheduledMessages = new ConcurrentQueue<Message>(dataContext.LoadAllNotSentMessages());
                                PluginContextEx.Log.Info("Squashing completed.");
                            } else {
                                PluginContextEx.Log.Info("Squashing not necessary");
                            }
                        }
                    } catch (DatabaseRecreatedException ex) {
                            PluginContextEx.BugReportNotifier.SendMessage(ex, ReportExceptionType.UnhandledException);
                    }
                }
            }

            // Scheduled after the squash, so the full update lands behind the remaining stored
            // messages.
            ScheduleNewMessage(message);
        }

        /// <summary>
        /// Sends changed and removed products as one incremental update. Under a large backlog it
        /// switches to a full update built from allProducts, which is only read on that path.
        /// </summary>
        public void UploadStopListUpdateInc(IDictionary<ProductAndSize, (decimal remainingAmount, DateTime? changeDateTime)> addedOrChangedProducts,
            IDictionary<ProductAndSize, DateTime?> removedProducts, IDictionary<ProductAndSize, (decimal remainingAmount, DateTime? changeDateTime)> allProducts) {
            if (addedOrChangedProducts == null) {
                throw new System.ArgumentNullException(nameof(addedOrChangedProducts));
            }
            if (removedProducts == null) {
                throw new System.ArgumentNullException(nameof(removedProducts));
            }
            
            if (scheduledMessages.Count() > 10) {
                try {
                    int messagesCount;
                    lock (lockObject) {
                        using (MessageStorageContext dataContext = GetDataContext()) {
                            messagesCount = dataContext.Messages.Count(msg => SqlMethods.Like(msg.Route, "Products/UpdateStopLists"));
                        }
                    }
                    // Both conditions must hold. For example, 600 stored stop-list messages with
                    // 400 products switches to a full update, while 600 messages with 800 products
                    // keeps sending the increment.
                    if (messagesCount > CriticalExistingMessagesCount && messagesCount > allProducts.Count) {
                        UploadStopListUpdateFull(allProducts);
                        // UploadStopListUpdateFull squashes the stored stop-list messages and
                        // schedules the full list, so the increment itself is not sent.
                        return;
                    }
                }
                catch (DatabaseRecreatedException ex) {
                    PluginContextEx.BugReportNotifier.SendMessage(ex, ReportExceptionType.UnhandledException);
                }
            }

            Guid correlationId = Guid.NewGuid();
            // Remaining entries come first and excluded ones follow, all in a single request.
            var stopListItems = addedOrChangedProducts
                .Select(x => StopListItem.CreateRemaining(TransportProductsConverter.Convert(x.Key), x.Value.remainingAmount, x.Value.changeDateTime?.ToUniversalTime()))
                .Concat(
                    removedProducts.Select(x => StopListItem.CreateExcluded(TransportProductsConverter.Convert(x.Key), x.Value?.ToUniversalTime()))
                )
                .ToArray();
            StopListUpdateRequest stopListUpdateRequest = new StopListUpdateRequest(false, stopListItems, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            String jsonMessage = stopListUpdateRequest.ToJson();
            Message message = new Message(jsonMessage, "Products/UpdateStopLists", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        #endregion

        #region Groups

        /// <summary>
        /// Temporary, so the message is never stored and gets one send attempt. Its expiration
        /// comes from the caller.
        /// </summary>
        public void UploadTerminalGroupAlive(ITerminalsGroup terminalsGroup, TimeSpan messageExpiration) {
            if (terminalsGroup == null) {
                throw new ArgumentNullException(nameof(terminalsGroup));
            }
            Guid correlationId = Guid.NewGuid();
            ReportTerminalGroupAliveRequest reportAlive = new ReportTerminalGroupAliveRequest(TransportDictionariesConverter.Convert(terminalsGroup));
            string jsonMessage = reportAlive.ToJson();
            Message message = new Message(jsonMessage, "Dictionaries/ReportTerminalGroupAlive", correlationId, null, "") {
                Expiration = (int)messageExpiration.TotalMilliseconds,
                IsTemporary = true
            };
            ScheduleNewMessage(message);
        }

        #endregion

        /// <summary>
        /// Temporary with a one-minute expiration; the payload carries whether entity changes are
        /// sent over HTTP.
        /// </summary>
        public void EmergencyMode(Guid correlationId) {
            TerminalGroupEmergencyMode emergencyModeRequest = new TerminalGroupEmergencyMode(
                entitiesToUpdate.SendOverHttp
            );
            string jsonMessage = emergencyModeRequest.ToJson();
            Message message = new Message(jsonMessage, "Transport/TerminalGroupEmergencyMode", correlationId, null, "") {
                Expiration = (int)TimeSpan.FromMinutes(1).TotalMilliseconds,
                IsTemporary = true
            };
            ScheduleNewMessage(message);
        }

        /// <summary>
        /// Temporary with a one-minute expiration and a fresh correlation id; it carries the
        /// counters together with the plugin version.
        /// </summary>
        public void FrontCheckUpdatesError(Dictionary<FrontCheckUpdatesErrorType, Int32> counters) {
            FrontCheckUpdatesError frontCheckUpdatesError = new FrontCheckUpdatesError(
                counters,
                PluginContextEx.PluginVersion
            );
            string jsonMessage = frontCheckUpdatesError.ToJson();
            Message message = new Message(jsonMessage, "Transport/FrontCheckUpdatesError", Guid.NewGuid(), null, "") {
                Expiration = (int)TimeSpan.FromMinutes(1).TotalMilliseconds,
                IsTemporary = true
            };
            ScheduleNewMessage(message);
        }

        /// <summary>
        /// Like UploadOrdersSyncUpdate, a reply message with no route, addressed by replyTo.
        /// </summary>
        public void UploadTerminalGroupData(CollectTerminalGroupDataResponse response, Guid correlationId, string replyTo) {
            if (response == null) {
                throw new ArgumentNullException(nameof(response));
            }
            if (replyTo == null) {
                throw new ArgumentNullException(nameof(replyTo));
            }
            string jsonMessage = response.ToJson();
            Message message = new Message(jsonMessage, null, correlationId, null, replyTo);
            ScheduleNewMessage(message);
        }

        #region Commands

        public void UploadChangeCommandStatus(Guid correlationId, CommandStatus status) {
            if (status == null) {
                throw new ArgumentNullException(nameof(status));
            }
            ChangeCommandStatusRequest commandStatusRequest = new ChangeCommandStatusRequest(correlationId, status);
            string jsonMessage = commandStatusRequest.ToJson();
            Message message = new Message(jsonMessage, "Commands/ChangeCommandStatus", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        /// <summary>
        /// Same request type as UploadChangeCommandStatus, sent on a different route.
        /// </summary>
        public void UploadCreateDeliveryCommandStatus(Guid correlationId, CommandStatus status) {
            if (status == null) {
                throw new ArgumentNullException(nameof(status));
            }
            ChangeCommandStatusRequest commandStatusRequest = new ChangeCommandStatusRequest(correlationId, status);
            string jsonMessage = commandStatusRequest.ToJson();
            Message message = new Message(jsonMessage, "Commands/CreateDeliveryCommandStatus", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        /// <summary>
        /// The collected response is serialized as it is and stored like any other non-temporary
        /// message.
        /// </summary>
        public void UploadTerminalGroupFullLogs(CollectedTerminalGroupFullLogsResponse response, Guid correlationId) {
            if (response == null) {
                throw new ArgumentNullException(nameof(response));
            }

            string jsonMessage = response.ToJson();
            Message message = new Message(jsonMessage, "Commands/CollectedTerminalGroupFullLogs", correlationId, null, "");
            ScheduleNewMessage(message);
        }

        #endregion

        #endregion
    }
}
