/*
 * Counts incoming messages locally between handshakes and reports them, together with how much the
 * server's sent-messages counter grew. Increase counts only while the last handshake enabled
 * SendIncomeMessagesCounters. HandleHandshake takes and resets the local count, updates that flag
 * and compares the server counter with the previous one. The first handshake after enabling only
 * records a baseline, a later one sends both numbers to Plugins/SentMessagesInfo, and a drop in
 * the server counter only resets the baseline.
 */
using iikoTransport.PluginsService.Contracts;
using Brarovo.Front.Api.Transport.Infrastructure;
using iikoTransport.ServiceClient;
using iikoTransport.TransportService.Client;
using iikoTransport.TransportService.Contracts.Front;
using System;
using iikoTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    /// <summary>
    /// Класс для подсчета разницы между реально получаемыми входящими сообщениями и учтенными передачи.
    /// </summary>
    public class IncomingMessageCounter
    {
        private readonly IMethodCallSettingsFactory callSettingsFactory;
        private readonly object lockObject = new object();
        /// <summary>
        /// Null means no baseline yet; it is cleared whenever counting is turned off.
        /// </summary>
        private long? prevServerCount;
        private bool needCount = false;
        private long localCount = 0;
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="callSettingsFactory">Фабрика настроек для вызова сервиса транспорта.</param>
        public IncomingMessageCounter(IMethodCallSettingsFactory callSettingsFactory)
        {
            this.callSettingsFactory = callSettingsFactory ?? throw new ArgumentNullException(nameof(callSettingsFactory));
        }
        /// <summary>
        /// Увеличение локального счетчика.
        /// </summary>
        public void Increase()
        {
            lock (lockObject)
            {
                // Calls made while counting is off are dropped, not kept for later.
                if (needCount)
                    localCount++;
            }
        }
        /// <summary>
        ///     Обработка ответа на хэндшейк.
        /// </summary>
        /// <param name="transportServiceClient">Клиент сервиса транспорта.</param>
        /// <param name="handshakeResponse">Ответ на хэндшейк от сервера.</param>
        public void HandleHandshake(ITransportServiceClient transportServiceClient, FrontHandshakeResponse handshakeResponse)
        {
            long countToSend;
            lock (lockObject)
            {
                // Taking and zeroing the count under the lock puts increments that arrive
                // afterwards into the next interval.
                countToSend = localCount;
                localCount = 0;
                needCount = handshakeResponse.ExchangeOptions.HasFlag(FrontExchangeOptions.SendIncomeMessagesCounters);
            }
            if (!needCount)
            {
                prevServerCount = null;
                return;
            }
            // Comparing with a null prevServerCount gives false, so the first handshake after
            // enabling goes to the else branch. On a reset, the local count taken above is
            // discarded.
            if(handshakeResponse.SentMessagesCounter.Value < prevServerCount)
            {
                PluginContextEx.Log.Info($"Server sent messages counter has been reset to {handshakeResponse.SentMessagesCounter.Value}");
                prevServerCount = handshakeResponse.SentMessagesCounter.Value;
            }
            else 
            { 
                var correlationId = Guid.NewGuid();
                PluginContextEx.Log.Info($"Received messages: correlationId = {correlationId}; " +
                    $"server = {prevServerCount} -> {handshakeResponse.SentMessagesCounter.Value}; " +
                    $"local = {countToSend}");


                if (prevServerCount == null)
                {
                    prevServerCount = handshakeResponse.SentMessagesCounter.Value;
                }
                else
                {
                    // For example, a previous value of 100 and a new one of 130 give 30, which is
                    // sent next to the local count, say 28.
                    var countDifference = handshakeResponse.SentMessagesCounter.Value - prevServerCount.Value;
                    prevServerCount = handshakeResponse.SentMessagesCounter.Value;

                    var request = new SentMessagesInfoRequest(countDifference, countToSend);
                    var callSettings = callSettingsFactory.CreateDefault(correlationId).AddAuth(handshakeResponse.AppId, handshakeResponse.Password, correlationId);
                    try
                    {
                        // The baseline has already moved forward, so a failed call only logs and
                        // that interval's numbers are not sent again.
                        transportServiceClient.Call<SentMessagesInfoRequest, object>("Plugins/SentMessagesInfo", request, callSettings);
                    }
                    catch (Exception ex)
                    {
                        PluginContextEx.Log.Error("Failed to send received messages counters", ex);
                    }
                }
            }
        }
    }
}
