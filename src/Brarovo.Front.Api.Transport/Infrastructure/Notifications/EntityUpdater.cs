/*
 * Periodically turns pending entity-change notifications from EntitiesToUpdate into cloud calls
 * and queued updates. A timer ticks at once and then every two seconds. Once the handshake has
 * produced a result and reported success, each tick starts a background run. That run pops the
 * pending DeliveryOrder and Ride notifications, sends each to Sync/NotifyEntityChanged, and passes
 * the returned start revision with a fresh correlation id to SendEntityUpdatesProcessor. The
 * client, handshake result and send permission come from HandshakeWorker events. Failed cloud
 * calls push the notification back for up to five minutes per entity type.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.ServiceClient;
using iikoTransport.SyncService.Contracts.Front;
using iikoTransport.TransportService.Client;

namespace Brarovo.Front.Api.Transport.Infrastructure.Notifications
{
    public class EntityUpdater : IDisposable
    {
        /// <summary>
        /// Handlers are attached before the timer starts; the first tick fires immediately and is
        /// skipped while the handshake result is still null.
        /// </summary>
        public EntityUpdater(EntitiesToUpdate entitiesToUpdate, IMessagesQueueManager messagesQueueManager, HandshakeWorker handshakeWorker)
        {
            this.entitiesToUpdate = entitiesToUpdate;
            this.messagesQueueManager = messagesQueueManager;
            methodCallSettingsFactory = new MethodCallSettingsFactory(CloudCallTimeout);

            handshakeWorker.TransportServerUriInitialized += transportServerUri =>
            {
                transportServiceClient = new TransportServiceClient(new HttpClient(),
                    new TransportServiceClientOptions(transportServerUri), methodCallSettingsFactory,
                    PluginContextEx.Log);
            };
            handshakeWorker.HandshakeResultChanged += result =>
            {
                handshakeResult = result;
            };
            handshakeWorker.HandshakeSuccessChanged += success =>
            {
                canSendNotifications = success;
            };

            timerSubscription = Observable.Timer(TimeSpan.Zero, UpdateInterval)
                .Subscribe(_ => OnTimer());
        }

        /// <summary>
        /// Checks the flag without the lock and again under disposedLock, so repeat calls return
        /// early and the timer subscription is disposed once; sharing the lock with OnTimer means
        /// no new run starts after the flag is set, though a run already started continues.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            lock (disposedLock)
            {
                if (disposed)
                {
                    return;
                }

                timerSubscription.Dispose();

                disposed = true;
            }
        }

        private void OnTimer()
        {
            if (disposed)
            {
                return;
            }

            lock (disposedLock)
            {
                if (disposed)
                {
                    return;
                }

                // Until both conditions hold, notifications stay queued in EntitiesToUpdate and
                // are picked up on a later tick.
                if (handshakeResult == null || !canSendNotifications)
                {
                    //skip entity notification
                    return;
                }

                // Not awaited, so the timer callback returns at once; overlapping runs are stopped
                // inside SendNotifications.
                _ = Task.Run(async () => await SendNotifications());
            }
        }

        /// <summary>
        /// Only one run proceeds at a time: a tick arriving while a previous run still waits on a
        /// cloud call (up to fifteen seconds) returns immediately, and finally clears the flag so a
        /// failed run does not block later ones.
        /// </summary>
        private async Task SendNotifications()
        {
            lock (isSendingLock)
            {
                if (isSending)
                {
                    return;
                }

                isSending = true;
            }

            try
            {
                // Delivery orders and rides run concurrently; an exception from either is logged
                // here instead of escaping the background task.
                await Task.WhenAll(GetUpdateTasks());
            }
            catch (Exception e)
            {
                PluginContextEx.Log.Error("Failed to send entity updates", e);
            }
            finally
            {
                lock (isSendingLock)
                {
                    isSending = false;
                }
            }
        }

        private Task[] GetUpdateTasks()
        {
            return new[]
            {
                UpdateDeliveryOrders(),
                UpdateRides()
            };
        }

        private async Task UpdateDeliveryOrders()
        {
            await DoUpdateEntity(FrontSyncEntityType.DeliveryOrder,
                (revision, correlationId) => SendEntityUpdatesProcessor.SendDeliveryOrderUpdates(
                    messagesQueueManager, revision, correlationId));
        }

        private async Task UpdateRides()
        {
            await DoUpdateEntity(FrontSyncEntityType.Ride,
                (revision, correlationId) => SendEntityUpdatesProcessor.SendRideUpdates(
                    messagesQueueManager, revision, correlationId));
        }

        /// <summary>
        /// The notification is popped before the cloud call, so one pushed for the same type
        /// meanwhile waits for the next tick; a failed call brings this one back only through the
        /// resend logic, and on a null response nothing is sent.
        /// </summary>
        private async Task DoUpdateEntity(
            FrontSyncEntityType entityType, 
            Action<long, Guid> sendUpdates)
        {
            (var has, var correspondingFrontRevision) = entitiesToUpdate.PopNotification(entityType);

            if (!has)
            {
                return;
            }

            var correlationId = Guid.NewGuid();

            PluginContextEx.Log.Info(
                $"Notify about {entityType} updates: revision = {correspondingFrontRevision}, CorrelationId = {correlationId}");

            var notifyEntityChangedRequest = new NotifyEntityChangedRequest(entityType, correspondingFrontRevision);
            var notifyEntityChangedResponse =
                await GetCloudApiEntityRevision(correlationId, notifyEntityChangedRequest);

            if (notifyEntityChangedResponse == null)
            {
                //GetCloudApiEntityRevision возвращает null только в случае ошибки.
                return;
            }
            PluginContextEx.Log.Info($"Got Cloud API revision for {entityType}: revision = {notifyEntityChangedResponse.StartRevision}, CorrelationId = {correlationId}");

            PluginContextEx.Log.Info(
                $"Sending {entityType} updates starting from revision = {notifyEntityChangedResponse.StartRevision}, CorrelationId = {correlationId}");

            // The cloud's StartRevision, not the popped front revision, is where the update sender
            // starts.
            sendUpdates(notifyEntityChangedResponse.StartRevision, correlationId);
        }

        /// <summary>
        /// Returns null when credentials or the client are missing, without pushing the
        /// notification back, or when the call throws; auth headers are added per call with the
        /// correlation id.
        /// </summary>
        private async Task<NotifyEntityChangedResponse?> GetCloudApiEntityRevision(
            Guid correlationId, 
            NotifyEntityChangedRequest request)
        {
            var credentials = handshakeResult?.Credentials;
            if (credentials == null)
            {
                PluginContextEx.Log.Warn("Cloud API credentials are not initialized; skip notification");
                return null;
            }

            if (transportServiceClient == null)
            {
                PluginContextEx.Log.Warn("Cloud API client is not initialized; skip notification");
                return null;
            }

            var methodSettings = methodCallSettingsFactory
                .Create(correlationId, CloudCallTimeout, DateTime.UtcNow);

            HttpHelper.AddAuth(methodSettings, credentials, correlationId);

            try
            {
                string method = "Sync/NotifyEntityChanged";
                var response = await transportServiceClient.Call<NotifyEntityChangedRequest, NotifyEntityChangedResponse>(
                    method, request, methodSettings);
                // Success closes any open resend window for this type, so the next failure starts
                // a fresh five-minute window.
                if (ResendInitiations.ContainsKey(request.ChangedEntity))
                    ResendInitiations[request.ChangedEntity] = null;

                return response;
            }
            catch
            {
                var entityType = request.ChangedEntity;
                PluginContextEx.Log.Error("Error during sending notification to transport.");
                if (NeedResend(entityType))
                {
                    PluginContextEx.Log.Info("Schedule notification resend.");
                    // Pushed with a null revision; EntitiesToUpdate keeps an already queued
                    // non-null revision instead of overwriting it.
                    entitiesToUpdate.PushNotification(entityType, null);
                }
            }

            return null;
        }

        /// <summary>
        /// Example: a first failure at t=0 stores t=0 and returns true; failures every two seconds
        /// keep returning true within five minutes; a failure at t=5:02 clears the entry and
        /// returns false, dropping that notification, and a later failure opens a new window. Types
        /// absent from the dictionary are never resent.
        /// </summary>
        private static bool NeedResend(FrontSyncEntityType entityType)
        {
            if (!ResendInitiations.TryGetValue(entityType, out var resendInitiation))
            {
                return false;
            }

            if (resendInitiation == null)
            {
                ResendInitiations[entityType] = DateTime.UtcNow;
                return true;
            }

            if (resendInitiation >= DateTime.UtcNow - DefaultTimeToResendNotifications)
            {
                return true;
            }

            //Отправить больше нельзя, но через 5 минут - можно
            ResendInitiations[entityType] = null;
            return false;
        }

        private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan CloudCallTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan DefaultTimeToResendNotifications = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Static, so resend windows are shared by every EntityUpdater instance; only DeliveryOrder
        /// and Ride have entries.
        /// </summary>
        private static readonly IDictionary<FrontSyncEntityType, DateTime?> ResendInitiations =
            new Dictionary<FrontSyncEntityType, DateTime?>()
            {
                [FrontSyncEntityType.DeliveryOrder] = null,
                [FrontSyncEntityType.Ride] = null
            };
        private readonly object disposedLock = new object();
        private readonly object isSendingLock = new object();
        private readonly EntitiesToUpdate entitiesToUpdate;
        private readonly IMessagesQueueManager messagesQueueManager;
        private readonly IDisposable timerSubscription;
        private readonly MethodCallSettingsFactory methodCallSettingsFactory;
        private ITransportServiceClient? transportServiceClient;
        private HandshakeResult? handshakeResult;
        private bool canSendNotifications;

        private bool disposed;
        private bool isSending;
    }
}
