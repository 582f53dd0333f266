/*
 * Owns the notifiers that report front-side changes through MessagesQueueManager and reconciles
 * them against the subscription list sent by the cloud. Three groups are kept: five fixed
 * notifiers held in a StackDisposable, revision-based notifiers for the types in
 * revisionEntitySyncs, and optional notifiers for KitchenOrder. An AliveNotifier also pings at a
 * requested interval. SubscribeOnNotifications can be called repeatedly under a single lock. It
 * creates missing notifiers, replaces those whose send interval changed and disposes those no
 * longer requested. UnsubscribeFromNotifications, also reached through Dispose, tears every group
 * down so the next subscribe starts over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Transport.DeliverySms;
using Brarovo.Front.Api.Transport.KitchenOrders;
using Brarovo.Front.Api.Transport.Users;
using Brarovo.Front.Api.Transport.Group;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Reserves;
using Brarovo.Front.Api.Transport.StopList;
using Brarovo.Front.Api.Transport.TableOrders;
using Brarovo.Framework.Common;
using iikoTransport.Logging;
using iikoTransport.TransportService.Contracts.SyncSystem;
using EventSubscription = iikoTransport.TransportService.Contracts.SyncSystem.EventSubscription<iikoTransport.TransportService.Contracts.SyncSystem.FrontSyncEntityType>;

namespace Brarovo.Front.Api.Transport.Infrastructure.Notifications
{
    public sealed class NotifiersService : IDisposable
    {
        #region Конструкторы

        /// <summary>
        /// Only prepares empty dictionaries; nothing runs until SubscribeOnNotifications is called.
        /// </summary>
        public NotifiersService(MessagesQueueManager messagesQueueManager)
        {
            this.messagesQueueManager = messagesQueueManager;
            revisionResources = new Dictionary<FrontSyncEntityType, BaseNotifier>();
            optionalNotificationResources = new Dictionary<FrontSyncEntityType, (TimeSpan, IDisposable)>();
        }

        #endregion Конструкторы

        #region Публичные методы

        /// <summary>
        /// Подписать плагин на нотификации
        /// </summary>
        public void SubscribeOnNotifications(EventSubscription[] syncSubscriptions = null, TimeSpan? reportAliveInterval = null)
        {
            // Every notifier field is created, replaced and disposed under this lock, so subscribe
            // and unsubscribe calls from different threads do not interleave their changes.
            lock (notificationResourcesLock)
            {
                // A null array leaves revision and optional notifiers as they are, while an empty
                // array disposes all of them, because every type is then treated as no longer
                // requested.
                if (syncSubscriptions != null)
                {
                    SubscribeToRevisionEntities(syncSubscriptions, revisionResources, 
                        revisionEntitySyncs, messagesQueueManager);
                    SubscribeToOptionalEntities(syncSubscriptions, optionalNotificationResources, 
                        optionalNotificationTypes, messagesQueueManager);
                }

                // The fixed notifiers do not depend on the subscription list; they are built on
                // the first call and rebuilt only after UnsubscribeFromNotifications has disposed
                // them.
                if (notificationResources == null || notificationResources.IsDisposed)
                {
                    notificationResources = new StackDisposable();
                    SubscribeToEntities(notificationResources, messagesQueueManager);
                }

                // A null interval keeps any existing AliveNotifier running at its old rate instead
                // of stopping it.
                if (reportAliveInterval == null)
                {
                    return;
                }

                //если параметр reportAliveInterval определен, то пингуем облако
                if (aliveNotifier == null || aliveNotifier.IsDisposed)
                {
                    // Reached on the first call with an interval and after an unsubscribe, which
                    // disposes the notifier but keeps the reference.
                    PluginContext.Log.Info(
                        $"NotifiersService: start ReportAlive with frequency: {reportAliveInterval.Value}");
                    aliveNotifier = new AliveNotifier(messagesQueueManager, reportAliveInterval.Value, PluginContextEx.Log);
                    return;
                }

                //если aliveNotifier уже есть, а периодичность изменилась
                if (aliveNotifier.ReportAliveInterval != reportAliveInterval)
                {
                    PluginContext.Log.Info($"NotifiersService: change ReportAlive frequency from {aliveNotifier.ReportAliveInterval} " +
                                           $"to {reportAliveInterval.Value}");
                    // The old notifier is disposed before its replacement is built. Example:
                    // running at 30 seconds and called with 60 gives a new notifier at 60; a
                    // second call with 60 changes nothing.
                    aliveNotifier.Dispose();
                    aliveNotifier = new AliveNotifier(messagesQueueManager, reportAliveInterval.Value, PluginContextEx.Log);
                }
            }
        }

        /// <summary>
        /// Отписать плагин от нотификаций
        /// </summary>
        public void UnsubscribeFromNotifications()
        {
            // Each group is released so a later SubscribeOnNotifications rebuilds it: dictionaries
            // are cleared after disposing their notifiers, and the fixed set is detected through
            // IsDisposed.
            lock (notificationResourcesLock)
            {
                if (notificationResources != null && !notificationResources.IsDisposed)
                {
                    notificationResources.Dispose();
                }

                optionalNotificationResources.ForEach(r => r.Value.changeNotifier.Dispose());
                optionalNotificationResources.Clear();

                // Resubscribing to a revision type afterwards sends its initial
                // NotifyEntityChanged again, but with a null front revision, because
                // SentInitialRevision stays set on the sync objects.
                revisionResources.ForEach(r => r.Value.Dispose());
                revisionResources.Clear();

                // The reference is kept; SubscribeOnNotifications checks IsDisposed to decide
                // whether to create a new one.
                aliveNotifier?.Dispose();
            }
        }

        #endregion Публичные методы

        #region IDisposable Members

        /// <summary>
        /// Освобождение неуправляемых ресурсов
        /// </summary>
        public void Dispose()
        {
            UnsubscribeFromNotifications();
        }

        #endregion IDisposable Members

        /// <summary>
        /// Interval for the four fixed notifiers that take one; DeliverySmsNotifier is built
        /// without an interval.
        /// </summary>
        private static readonly TimeSpan DefaultNotificationInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Fills the given StackDisposable with the five fixed notifiers;
        /// UnsubscribeFromNotifications later disposes it as one object.
        /// </summary>
        private static void SubscribeToEntities(StackDisposable notificationResources, MessagesQueueManager messagesQueueManager)
        {
            if (notificationResources == null)
            {
                throw new ArgumentNullException(nameof(notificationResources));
            }
            if (messagesQueueManager == null)
            {
                throw new ArgumentNullException(nameof(messagesQueueManager));
            }

            notificationResources.Push(new DeliverySmsNotifier(messagesQueueManager, PluginContextEx.Log));
            notificationResources.Push(new UserSessionNotifier(DefaultNotificationInterval, messagesQueueManager, PluginContextEx.Log));
            notificationResources.Push(new StopListChangeNotifier(DefaultNotificationInterval, messagesQueueManager, PluginContextEx.Log));
            notificationResources.Push(new ReserveChangeNotifier(DefaultNotificationInterval, messagesQueueManager, PluginContextEx.Log));
            notificationResources.Push(new TableOrderChangeNotifier(DefaultNotificationInterval, messagesQueueManager, PluginContextEx.Log));
        }

        /// <summary>
        /// Reconciles each type in optionalNotificationTypes with the first subscription of that
        /// type: a new request creates a notifier, a changed EventSendInterval disposes and
        /// recreates it, an unchanged one keeps it, and a missing request disposes and removes it.
        /// Example: KitchenOrder at 5 seconds requested at 10 seconds is replaced by one at 10
        /// seconds. Subscriptions for other types are ignored here.
        /// </summary>
        private static void SubscribeToOptionalEntities(EventSubscription[] optionalSubscriptions, 
            IDictionary<FrontSyncEntityType, (TimeSpan frequency, IDisposable changeNotifier)> existingSubscriptions, 
            FrontSyncEntityType[] optionalNotificationTypes,
            MessagesQueueManager messagesQueueManager)
        {
            if (optionalSubscriptions == null)
            {
                throw new ArgumentNullException(nameof(optionalSubscriptions));
            }
            if (existingSubscriptions == null)
            {
                throw new ArgumentNullException(nameof(existingSubscriptions));
            }
            if (optionalNotificationTypes == null)
            {
                throw new ArgumentNullException(nameof(optionalNotificationTypes));
            }
            if (messagesQueueManager == null)
            {
                throw new ArgumentNullException(nameof(messagesQueueManager));
            }

            foreach (var optType in optionalNotificationTypes)
            {
                var optSubscription = optionalSubscriptions?.FirstOrDefault(sub => sub.EventEntityType == optType);

                TimeSpan? subscriptionFrequency = null;
                // Stay null when the type has no notifier yet, which is how the branches below
                // tell a new subscription from a changed one.
                IDisposable changeNotifier = null;
                if (existingSubscriptions.TryGetValue(optType, out var notifier))
                {
                    subscriptionFrequency = notifier.frequency;
                    changeNotifier = notifier.changeNotifier;
                }

                if (optSubscription != null)
                {
                    if (changeNotifier == null)
                    {
                        PluginContext.Log.Info($"OptionalNotifiers: subscribe to {optType}.");
                        existingSubscriptions.Add(optType, CreateChangeNotifier(optType, optSubscription.EventSendInterval, messagesQueueManager, PluginContextEx.Log));
                    }
                    else if (subscriptionFrequency != optSubscription.EventSendInterval)
                    {
                        changeNotifier.Dispose();
                        existingSubscriptions.Remove(optType);
                        existingSubscriptions.Add(optType, CreateChangeNotifier(optType, optSubscription.EventSendInterval, messagesQueueManager, PluginContextEx.Log));
                        PluginContext.Log.Info($"OptionalNotifiers: eventSyncInterval for {optType} changed.");
                    }
                }
                else if (changeNotifier != null)
                {
                    PluginContext.Log.Info($"OptionalNotifiers: unsubscribe from {optType}.");
                    changeNotifier.Dispose();
                    existingSubscriptions.Remove(optType);
                }
            }
        }

        /// <summary>
        /// Returns the interval alongside the notifier so later calls can compare it. Only
        /// KitchenOrder is handled; any other type throws NotSupportedException, so a type added to
        /// optionalNotificationTypes needs a case here.
        /// </summary>
        private static (TimeSpan, IDisposable) CreateChangeNotifier(FrontSyncEntityType frontSyncEntityType,
            TimeSpan eventSendInterval, MessagesQueueManager messagesQueueManager, TransportLogger log)
        {
            if (frontSyncEntityType == FrontSyncEntityType.KitchenOrder)
            {
                return (eventSendInterval, 
                    new KitchenOrderChangeNotifier(eventSendInterval, messagesQueueManager, log));
            }

            throw new NotSupportedException($"Optional subscription \"{frontSyncEntityType}\" is not supported.");
        }

        /// <summary>
        /// Applies the same create, replace and remove rules to the revision-based notifiers from
        /// revisionEntitySyncs. Creating a notifier also queues a NotifyEntityChanged for that
        /// type, while replacing it for a new interval sends nothing.
        /// </summary>
        private static void SubscribeToRevisionEntities(
            EventSubscription[] desiredSubscriptions,
            IDictionary<FrontSyncEntityType, BaseNotifier> existingSubscriptions,
            BaseRevisionEntitySync[] revisionEntitySyncs,
            MessagesQueueManager messagesQueueManager)
        {
            if (desiredSubscriptions == null)
            {
                throw new ArgumentNullException(nameof(desiredSubscriptions));
            }
            if (existingSubscriptions == null)
            {
                throw new ArgumentNullException(nameof(existingSubscriptions));
            }
            if (revisionEntitySyncs == null)
            {
                throw new ArgumentNullException(nameof(revisionEntitySyncs));
            }
            if (messagesQueueManager == null)
            {
                throw new ArgumentNullException(nameof(messagesQueueManager));
            }

            foreach (var revisionEntitySync in revisionEntitySyncs)
            {
                var mapEntity = revisionEntitySync.EntityType;
                var desiredSubscription = desiredSubscriptions.FirstOrDefault(r => r.EventEntityType == mapEntity);
                existingSubscriptions.TryGetValue(mapEntity, out var existingInfo);

                if (desiredSubscription == null && existingInfo != null)
                {
                    PluginContext.Log.Info($"NotifiersService: unsubscribe from {mapEntity}.");

                    // Removed from the dictionary before disposal, so the dictionary does not keep
                    // a disposed notifier.
                    existingSubscriptions.Remove(mapEntity);
                    existingInfo.Dispose();
                }
                else if (desiredSubscription != null)
                {
                    if (existingInfo == null)
                    {
                        PluginContext.Log.Info($"NotifiersService: subscribe to {mapEntity}.");

                        existingSubscriptions.Add(mapEntity, revisionEntitySync.CreateNotifier(desiredSubscription.EventSendInterval, messagesQueueManager));

                        var correlationId = Guid.NewGuid();
                        // The front revision is sent only on this sync object's first
                        // subscription. Example: subscribing to DeliveryOrder sends
                        // GetFrontRevision(); after unsubscribing, subscribing again sends null.
                        var frontRevision = revisionEntitySync.SentInitialRevision ? (long?) null : revisionEntitySync.GetFrontRevision();
                        PluginContext.Log.Info($"NotifiersService: send initial sync message NotifyEntityChanged: [{mapEntity}, corrId: {correlationId}, frontRevision: {frontRevision}]");
                        // Convert throws for any type other than DeliveryOrder and Ride, so each
                        // sync's EntityType must be one of those two.
                        messagesQueueManager.NotifyEntityChanged(Convert(mapEntity), frontRevision, correlationId);
                        revisionEntitySync.SentInitialRevision = true;
                    }
                    else if (desiredSubscription.EventSendInterval != existingInfo.SyncInterval)
                    {
                        PluginContext.Log.Info($"NotifiersService: eventSyncInterval for {mapEntity} changed: " +
                                               $"{existingInfo.SyncInterval} -> {desiredSubscription.EventSendInterval}.");

                        existingSubscriptions.Remove(mapEntity);
                        existingSubscriptions.Add(mapEntity, revisionEntitySync.CreateNotifier(desiredSubscription.EventSendInterval, messagesQueueManager));
                        existingInfo.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Maps the TransportService contract enum used by subscriptions to the SyncService
        /// contract enum taken by NotifyEntityChanged.
        /// </summary>
        private static global::iikoTransport.SyncService.Contracts.Front.FrontSyncEntityType Convert(FrontSyncEntityType source)
        {
            switch (source)
            {
                case FrontSyncEntityType.DeliveryOrder:
                    return global::iikoTransport.SyncService.Contracts.Front.FrontSyncEntityType.DeliveryOrder;
                case FrontSyncEntityType.Ride:
                    return global::iikoTransport.SyncService.Contracts.Front.FrontSyncEntityType.Ride;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(source), source, null);
            }
        }

        #region Поля

        private readonly object notificationResourcesLock = new object();

        /// <summary>
        /// Per instance, so the SentInitialRevision flags they carry last as long as this service.
        /// </summary>
        private readonly BaseRevisionEntitySync[]  revisionEntitySyncs = {
            new DeliveryOrdersEntitySync(),
            new RideEntitySync(),
        };

        private readonly FrontSyncEntityType[] optionalNotificationTypes = {
            FrontSyncEntityType.KitchenOrder,
        };

        /// <summary>
        /// Обработчики нотификаций.
        /// </summary>
        private StackDisposable notificationResources;
        /// <summary>
        /// The stored frequency is the interval the notifier was built with, compared with each new
        /// request to detect changes.
        /// </summary>
        private readonly IDictionary<FrontSyncEntityType, (TimeSpan frequency, IDisposable changeNotifier)> optionalNotificationResources;
        private readonly IDictionary<FrontSyncEntityType, BaseNotifier> revisionResources;
        private readonly MessagesQueueManager messagesQueueManager;

        /// <summary>
        /// Сигнализатор пинговалки
        /// </summary>
        private AliveNotifier aliveNotifier;

        #endregion Поля
    }
}
