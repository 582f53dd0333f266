/*
 * Polls a cloud service every two seconds for incoming messages and hands each one to an
 * IncomingMessageProcessor. Handlers on HandshakeWorker events set the transport client, the last
 * handshake result and the success flag, and a tick only starts work when that result allows
 * receiving messages and the handshake succeeded. Each run first sends an HTTP GET asking whether
 * updates exist, with 200 meaning yes and 404 meaning no. Only on a yes does it fetch pages
 * through the transport client, starting after the last handled revision, until a page is empty or
 * a fetch fails. isProcessing keeps at most one run active at a time.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Transport.Infrastructure;
using iikoTransport.ServiceClient;
using iikoTransport.TransportService.Contracts;
using iikoTransport.TransportService.Contracts.Front;
using iikoTransport.TransportService.Client;
using System.Threading;
using System.Reactive.Linq;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    /// <summary>
    ///     Хттп-обработчик обновлений из облачного сервиса.
    /// </summary>
    public class HttpQueueProcessor : IDisposable
    {
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Shared by the check-updates HttpClient, the call settings factory and the settings of
        /// every page request.
        /// </summary>
        private static readonly TimeSpan CloudCallTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Taken by both OnTimer and Dispose, so that disposal and a tick's check-and-start never
        /// interleave.
        /// </summary>
        private readonly object disposedLock = new object();

        /// <summary>
        /// Guards isProcessing so that overlapping ticks start at most one ProcessUpdates run.
        /// </summary>
        private readonly object isProcessingLock = new object();

        /// <summary>
        /// Every check request carries Cache-Control: no-cache and Connection: close, so each check
        /// uses a fresh connection and asks caches on the way not to answer from storage.
        /// </summary>
        private readonly HttpClient checkUpdatesClient = new HttpClient
        {
            Timeout = CloudCallTimeout,
            DefaultRequestHeaders = { CacheControl = new CacheControlHeaderValue { NoCache = true }, ConnectionClose = true }
        };

        /// <summary>
        ///     Подписка на таймер обработки сообщений по HTTP.
        /// </summary>
        private readonly IDisposable timerSubscription;

        private readonly MethodCallSettingsFactory methodCallSettingsFactory;

        private readonly IncomingMessageProcessor incomingMessageProcessor;

        private readonly CheckUpdatesCounter checkUpdatesCounter;

        /// <summary>
        /// Read once without the lock as a fast exit, then checked again under disposedLock.
        /// </summary>
        private bool disposed;

        private bool isProcessing;

        private ITransportServiceClient transportServiceClient;

        private HandshakeResult handshakeResult;

        /// <summary>
        /// Set by HandshakeSuccessChanged; while it is false, OnTimer schedules nothing.
        /// </summary>
        private bool canProcessUpdates;

        /// <summary>
        /// Revision of the last handled message, sent with each page request. It is null until the
        /// first message and is kept across runs for the life of this instance.
        /// </summary>
        private long? revision;

        /// <summary>
        ///     Конструктор.
        /// </summary>
        /// <param name="messagesQueueManager">Менеджер входящей очереди сообщений.</param>
        /// <param name="handshakeWorker">Обработчик соединения с облаком.</param>
        /// <param name="checkUpdatesCounter">Счетчик ошибок вызова метода проверки обновлений.</param>
        public HttpQueueProcessor(IMessagesQueueManager messagesQueueManager, HandshakeWorker handshakeWorker,
            CheckUpdatesCounter checkUpdatesCounter)
        {
            incomingMessageProcessor = new IncomingMessageProcessor(messagesQueueManager);
            this.checkUpdatesCounter = checkUpdatesCounter ?? throw new ArgumentNullException("checkUpdatesCounter");

            methodCallSettingsFactory = new MethodCallSettingsFactory(CloudCallTimeout, 1);

            // Подписываемся на установку адреса сервера облака, чтобы создать для него клиент:

            handshakeWorker.TransportServerUriInitialized += (transportServerUri) =>
            {
                // Replaces any earlier client whenever the server address is reported again. Until
                // the first report, DoProcessUpdates skips each run with a warning.
                transportServiceClient = new TransportServiceClient(new HttpClient(),
                    new TransportServiceClientOptions(transportServerUri), methodCallSettingsFactory,
                    PluginContextEx.Log);
            };

            // Подписываемся на изменение результата последнего подключения:

            handshakeWorker.HandshakeResultChanged += (result) =>
            {
                handshakeResult = result;
            };

            // Подписываемся на флаг успешного подключения, чтобы начинать обработку, когда хэндшейк успешный:

            handshakeWorker.HandshakeSuccessChanged += (success) =>
            {
                canProcessUpdates = success;
            };

            // Fires at once and then every UpdateInterval. Ticks only schedule work, and a tick
            // that arrives while a run is still active is dropped in ProcessUpdates.
            timerSubscription = Observable.Timer(TimeSpan.Zero, UpdateInterval).Subscribe(_ =>
            {
                OnTimer();
            });
        }

        /// <summary>
        /// Starts the run with Task.Run without awaiting it, so the timer callback returns at once.
        /// Errors from the run are logged inside ProcessUpdates.
        /// </summary>
        private void OnTimer()
        {
            if (disposed) 
                return;

            lock (disposedLock)
            {
                if (disposed)
                    return;

                // A run needs three things: a handshake result exists, its options include
                // ReceiveIncomingMessages, and the last handshake succeeded.
                if (handshakeResult == null || !handshakeResult.ExchangeOptions.HasFlag(FrontExchangeOptions.ReceiveIncomingMessages) || !canProcessUpdates)
                    return;

                Task.Run(async () => await ProcessUpdates());
            }
        }

        /// <summary>
        /// Returns at once if another run is active, so a paging loop that spans several ticks is
        /// never duplicated. The flag is cleared in finally, so an exception does not block later
        /// runs.
        /// </summary>
        private async Task ProcessUpdates()
        {
            lock (isProcessingLock)
            {
                if (isProcessing)
                    return;

                isProcessing = true;
            }

            try
            {
                await DoProcessUpdates();
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Error("Failed to process incoming messages", ex);
            }
            finally
            {
                lock (isProcessingLock)
                    isProcessing = false;
            }
        }

        /// <summary>
        /// Checks, in order, credentials, the client and the update params. If any is missing, the
        /// run ends with a log entry and no request is sent.
        /// </summary>
        private async Task DoProcessUpdates()
        {
            var credentials = handshakeResult?.Credentials;
            if (credentials == null)
            {
                PluginContextEx.Log.Debug("Cloud API credentials are not initialized; skip incoming messages checking");
                return;
            }

            // Если клиент облака еще не создан, то выходим из обработки:
            if (transportServiceClient == null)
            {
                PluginContextEx.Log.Warn("Cloud API client is not initialized; skip incoming messages checking");
                return;
            }

            var updateParams = handshakeResult?.UpdateParams;
            if (updateParams == null)
            {
                PluginContextEx.Log.Debug("Cloud API update params are not initialized; skip incoming messages checking");
                return;
            }

            var checkUpdatesUrl = GetCheckUpdatesUrl(updateParams.Url, credentials.AppId);
            var hasUpdates = await CheckHasUpdates(checkUpdatesUrl);

            // Null means the check failed; it was already logged and counted in CheckHasUpdates.
            if (hasUpdates == null)
                return;

            PluginContextEx.Log.Debug($"Has incoming messages: {hasUpdates}");

            if (!hasUpdates.Value)
                return;

            // One id ties together the log lines of every page in this run.
            var correlationId = Guid.NewGuid();
            var pageSize = updateParams.PageSize.DecodePageSize();

            PluginContextEx.Log.Info($"[{correlationId}] Found incoming messages, start processing");

            // The loop ends when a page is empty or a fetch fails. Each non-empty page advances
            // revision, so the next request continues after it.
            while (!await GetAndProcessUpdatesPage(pageSize, credentials, correlationId))
            {
            }

            PluginContextEx.Log.Info($"[{correlationId}] Finish processing incoming messages");
        }

        /// <summary>
        /// urlTemplate is a format string whose {0} is replaced by appId. With the flag set, a
        /// random value from 0 to 254 is appended as two hex digits; for example, 10 gives
        /// "&amp;rnd=0A". The appended '&amp;' assumes the template already has a query string.
        /// </summary>
        private string GetCheckUpdatesUrl(string urlTemplate, string appId)
        {
            var url = string.Format(urlTemplate, appId);

            // Нужно обходить чтобы не было места кэширования или сделать закрытие соединения после каждого ответа
            if (handshakeResult.ExchangeOptions.HasFlag(FrontExchangeOptions.UseRandomSequentialProcessing))
            {
                var rnd = new Random().Next(255);
                url += $"&rnd={rnd:X2}";
            }
            return url;
        }

        /// <summary>
        /// Returns true for 200, false for 404 and null for anything else. Every outcome, success
        /// included, adds one entry to checkUpdatesCounter, tagged None, StatusCode5xx, Other,
        /// TimeOut or Section. The body is read before the status is checked so that error text can
        /// be logged.
        /// </summary>
        private async Task<bool?> CheckHasUpdates(string checkUpdatesUrl)
        {
            PluginContextEx.Log.Debug($"Checking incoming messages");

            var request = new HttpRequestMessage(HttpMethod.Get, checkUpdatesUrl);
            try
            {
                var httpResponse = await checkUpdatesClient.SendAsync(request);

                var responseText = await httpResponse.Content.ReadAsStringAsync();

                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    checkUpdatesCounter.Increase(FrontCheckUpdatesErrorType.None);
                    return true;
                }

                if (httpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    checkUpdatesCounter.Increase(FrontCheckUpdatesErrorType.None);
                    return false;
                }

                PluginContextEx.Log.Error($"Failed to check incoming messages: {responseText}");
                // For example, 503 is counted as StatusCode5xx and 401 as Other.
                checkUpdatesCounter.Increase((int)httpResponse.StatusCode >= 500 ? FrontCheckUpdatesErrorType.StatusCode5xx : FrontCheckUpdatesErrorType.Other);
            }
            // TaskCanceledException означает превышение timeout.
            catch (TaskCanceledException)
            {
                PluginContextEx.Log.Error($"Failed to check incoming messages: TaskCanceledException");
                checkUpdatesCounter.Increase(FrontCheckUpdatesErrorType.TimeOut);
            }
            // Исклюрения, где видны строки Section (например Section=ResponseStatusLine) - это ошибки 5xx,
            // но их не получилось увидеть по StatusCode т.к. клиент не смог прочитать.
            catch (Exception ex) when (ex.ToString().Contains("Section=ResponseStatusLine"))
            {
                PluginContextEx.Log.Warn($"Section=ResponseStatusLine {ex.GetType().Name}");
                checkUpdatesCounter.Increase(FrontCheckUpdatesErrorType.Section);
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Error($"Failed to check incoming messages: {GetExceptionMsg(ex)}");
                checkUpdatesCounter.Increase(FrontCheckUpdatesErrorType.Other);
            }
            return null;
        }

        /// <summary>
        /// Returns true to stop the paging loop and false to ask for another page. Messages are
        /// handled one after another in array order. A body that is not a JSON array throws here,
        /// and ProcessUpdates logs it and ends the run.
        /// </summary>
        private async Task<bool> GetAndProcessUpdatesPage(int pageSize, RabbitMqCredentials credentials, Guid correlationId)
        {
            PluginContextEx.Log.Info($"[{correlationId}] Getting incoming messages");

            var responseText = await GetUpdatesPage(correlationId, pageSize, credentials);
            if (responseText == null)
                return true;

            var response = JArray.Parse(responseText);
            var messageCount = response.Count;
            if (messageCount == 0)
            {
                PluginContextEx.Log.Info($"[{correlationId}] Incoming messages are over");
                return true;
            }

            PluginContextEx.Log.Info($"[{correlationId}] Got {messageCount} incoming message(s); start processing");

            // Children<JObject>() skips array elements that are not objects, although messageCount
            // includes them.
            foreach (var jObject in response.Children<JObject>())
                await ProcessMessage(jObject, correlationId);

            PluginContextEx.Log.Info($"[{correlationId}] Processed {messageCount} message(s). New revision is {revision}.");
            return false;
        }

        /// <summary>
        /// Any exception, including a timeout, is logged and turned into null, which stops the
        /// paging loop instead of throwing.
        /// </summary>
        private async Task<string> GetUpdatesPage(Guid correlationId, int pageSize,
            RabbitMqCredentials credentials)
        {
            try
            {
                var callSettings = methodCallSettingsFactory.Create(correlationId, CloudCallTimeout, DateTime.UtcNow,
                    workload: 1, etaCompletionFraction: 0.95);

                callSettings.AddAuth(credentials, correlationId);

                // revision is null on the first request, and afterwards holds the last handled
                // revision.
                var response = await transportServiceClient.GetFrontUpdates(
                    new GetFrontUpdatesRequest(pageSize, revision), callSettings);

                return response;
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Error($"[{correlationId}] Failed to get incoming messages", ex);
                return null;
            }
        }

        /// <summary>
        /// A message with an empty CorrelationId is skipped, but its revision still counts.
        /// revision is set after the try even when processing threw, so a failing message is not
        /// requested again. A header that cannot be deserialized throws before the try and ends the
        /// page.
        /// </summary>
        private async Task ProcessMessage(JObject jObject, Guid correlationId)
        {
            var queueItem = jObject.ToObject<ExternalSystemQueueItemHeader>();
            try 
            {
                if (queueItem.CorrelationId == Guid.Empty)
                {
                    PluginContextEx.Log.Info($"[{correlationId}] Skipping empty message with revision {queueItem.Revision}");
                }
                else
                {
                    PluginContextEx.Log.Info($"[{correlationId} / {queueItem.CorrelationId}] " +
                                     $"Processing http incoming message {queueItem.Route} with revision {queueItem.Revision}");

                    var dataRecord = jObject.GetValue("data");
                    var data = dataRecord.ToString();

                    await incomingMessageProcessor.ProcessAsync(data, queueItem.Route, queueItem.Timeout,
                                                                queueItem.CorrelationId, queueItem.Headers);
                }
            }
            catch (Exception ex)
            {
                PluginContextEx.Log.Error($"[{correlationId}] Failed to process http incoming message", ex);
            }
            revision = queueItem.Revision;
        }

        /// <summary>
        /// Joins the messages along the inner-exception chain; for example, "A" with inner "B"
        /// gives "A -&gt; B".
        /// </summary>
        private static string GetExceptionMsg(Exception e)
        {
            var message = e.Message;
            while (true)
            {
                e = e.InnerException;
                if (e == null)
                    return message;

                message = message + " -> " + e.Message;
            }
        }

        /// <summary>
        /// Uses the same double check as OnTimer. After it runs, ticks stop, OnTimer returns early,
        /// and a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            lock (disposedLock)
            {
                if (disposed)
                    return;

                timerSubscription.Dispose();
                checkUpdatesClient.Dispose();

                disposed = true;
            }
        }
    }
}
