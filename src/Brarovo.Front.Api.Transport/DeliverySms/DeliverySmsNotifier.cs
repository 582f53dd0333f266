/*
 * Sends an SMS to a delivery's phone when the delivery reaches a later notification stage or when
 * the summed totals of its related orders change. It also stores, per delivery, which stage was
 * last sent and which sums were used. A reactive pipeline receives settings updates, keeps the
 * latest settings, precompiles the SMS templates, and turns the order-change subscription on or
 * off as any SMS notification becomes enabled or disabled. Order changes are handled one at a time
 * on a dedicated event-loop thread. Each handled change reads the saved state, decides whether to
 * send, renders a template, queues the SMS and then writes back the state.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.DeliverySms.Extensions;
using System.Collections.Generic;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.MessagesQueue;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Api.Transport.DeliverySms
{
  public sealed class DeliverySmsNotifier : IDisposable
  {
    /// <summary>
    /// On-way and delivered SMS go out only while ActualDeliverTime is less than this old; a
    /// delivery with an ActualDeliverTime 45 minutes ago gets neither.
    /// </summary>
    private static readonly TimeSpan SmsActualTimeout = TimeSpan.FromMinutes(30);

    private readonly MessagesQueueManager messagesQueueManager;

    private readonly TransportLogger logger;

    /// <summary>
    /// Holds the storage, the order-change subscription and the scheduler, so a single Dispose
    /// releases all of them.
    /// </summary>
    private readonly CompositeDisposable resourcesHolder = new CompositeDisposable();

    private StateStorage storage;

    /// <summary>
    /// Written by the settings pipeline whenever settings arrive, and read by the handler on the
    /// scheduler thread.
    /// </summary>
    private IDeliverySettings hostDeliverySettings;

    public DeliverySmsNotifier(MessagesQueueManager messagesQueueManager, TransportLogger logger)
    {
      this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
      this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
      // Storage is created before subscribing because InitSubscribers pushes the initial settings
      // synchronously, and order changes can reach the handler from then on.
      this.InitStorage();
      this.InitSubscribers();
    }

    /// <summary>
    /// A status-change SMS takes priority, and a sum-change SMS is tried only when no status SMS
    /// qualifies. Every exception is caught and logged here rather than thrown into the Rx
    /// subscription.
    /// </summary>
    private void DeliveryChangedHandler(EntityChangedEventArgs<IDeliveryOrder> args)
    {
      try
      {
        IDeliveryOrder delivery = args.Entity;
        // Orders are processed only when SourceId is null or equals DeliveryId; an order whose
        // SourceId points to another delivery is ignored.
        if (delivery.SourceId.HasValue && delivery.SourceId != delivery.DeliveryId)
        {
          return;
        }

        if (args.EventType == EntityEventType.Deleted)
        {
          // A deleted delivery loses its saved state, so its id would later start again with no
          // saved stage.
          this.storage.Delete(delivery.DeliveryId);
          return;
        }

        IReadOnlyList<IDeliveryOrder> relatedDeliveryOrders;
        try
        {
          relatedDeliveryOrders = PluginContext.Operations.GetRelatedDeliveryOrders(delivery);
        }
        catch (EntityNotFoundException)
        {
          // If related orders can't be loaded, nothing is sent or saved for this change.
          PluginContextEx.Log.Info(
            $"Could not get related delivery orders for delivery order {delivery.Number} ({delivery.Id}).");
          return;
        }
        
        // The sums span all related orders; for example, orders of 300 and 200 give 500, which is
        // compared with the saved sums later.
        decimal orderResultSum = relatedDeliveryOrders.Sum(d => d.ResultSum);
        decimal orderFullSum = relatedDeliveryOrders.Sum(d => d.FullSum);

        NotificationStatus savedNotificationStatus = this.storage.TryGetByDeliveryId(delivery.DeliveryId);
        DeliverySmsSendingEventType? lastSavedSmsSendingEvent = savedNotificationStatus?.DeliverySmsSendingEvent;
        DeliverySmsSendingEventType currentSmsSendingEvent = delivery.GetDeliverySmsSendingEventType();

        if (ShouldNotifyOnStatusChanged(this.hostDeliverySettings, delivery, lastSavedSmsSendingEvent, currentSmsSendingEvent))
        {
          var template = this.hostDeliverySettings.SmsNotificationTemplates.GetTemplate(currentSmsSendingEvent);
          // An empty template or a failed render (null) returns without saving, so the same stage
          // is tried again on the next change.
          if (string.IsNullOrEmpty(template))
          {
            return;
          }

          var runnableModel = SmsModelConverter.ConvertDelivery(delivery, relatedDeliveryOrders);
          string smsText = SmsTemplatesRunner.GenerateSmsMessageSafe(runnableModel, template);
          if (smsText == null)
          {
            return;
          }

          this.SendSms(delivery, smsText);
          // The state is saved only after the send. Once the current stage is stored, equal or
          // earlier stages are refused from then on.
          this.storage.SaveOrUpdate(delivery.DeliveryId, currentSmsSendingEvent, orderFullSum, orderResultSum);
        }
        else if (delivery.Status != OrderStatus.Bill &&
                 ShouldNotifyOnSumChanged(this.hostDeliverySettings, savedNotificationStatus, orderFullSum,
                   orderResultSum)
                 &&
                 delivery.DeliveryStatus.NotIn(DeliveryStatus.Transferred, DeliveryStatus.Bill))
        {
          // This branch needs a previously saved state, and it skips orders in Bill status and
          // deliveries that are Transferred or Bill.
          string template = this.hostDeliverySettings.SmsNotificationTemplates.SumChange;
          if (string.IsNullOrEmpty(template))
          {
            return;
          }

          var runnableModel = SmsModelConverter.ConvertDelivery(delivery, relatedDeliveryOrders);
          string smsText = SmsTemplatesRunner.GenerateSmsMessageSafe(runnableModel, template);
          if (smsText == null)
          {
            return;
          }

          this.SendSms(delivery, smsText);
          // The saved stage is kept and only the sums are refreshed, so a sum change never
          // advances the stage.
          this.storage.SaveOrUpdate(delivery.DeliveryId,
            savedNotificationStatus?.DeliverySmsSendingEvent ?? currentSmsSendingEvent, orderFullSum,
            orderResultSum);
        }
      }
      catch (Exception e)
      {
        this.logger.Error(
          "Unhandled error in DeliverySmsNotifier " +
          $"[eventType: {args.EventType}, orderNumber: {args.Entity.Number}, orderId: {args.Entity.Id}, deliveryId: {args.Entity.DeliveryId}].",
          e);
      }
    }

    private void SendSms(IDeliveryOrder delivery, string text)
    {
      if (delivery == null)
      {
        throw new ArgumentNullException(nameof(delivery));
      }

      if (text == null)
      {
        throw new ArgumentNullException(nameof(text));
      }

      // The message is queued through the queue manager to the delivery's phone rather than sent
      // directly here.
      this.messagesQueueManager.SendSms(delivery.Phone, text);
      PluginContextEx.Log.Info($"Sms was sent by delivery #{delivery.Number}: \"{text}\", phone {delivery.Phone}");
    }

    /// <summary>
    /// Returns false when no SMS was ever saved for the delivery. For example, saved sums of
    /// 500/450 against current sums of 500/480 give true, provided the SumChange template is
    /// non-empty.
    /// </summary>
    private static bool ShouldNotifyOnSumChanged(IDeliverySettings deliverySettings,
      NotificationStatus notificationStatus, decimal orderTotalSum, decimal orderResultSum)
    {
      if (notificationStatus == null)
      {
        return false;
      }

      return (notificationStatus.OrderTotalSum != orderTotalSum ||
              notificationStatus.OrderResultSum != orderResultSum) && !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.SumChange);
    }

    /// <summary>
    /// The checks run in order, and the first one that fails returns false.
    /// </summary>
    private static bool ShouldNotifyOnStatusChanged(IDeliverySettings deliverySettings,
      IDeliveryOrder delivery, DeliverySmsSendingEventType? lastSavedSmsSendingEvent,
      DeliverySmsSendingEventType currentSmsSendingEvent)
    {
      if (deliverySettings == null)
      {
        throw new ArgumentNullException(nameof(deliverySettings));
      }

      if (delivery == null)
      {
        throw new ArgumentNullException(nameof(delivery));
      }

      // This relies on the numeric order of the enum. A current stage that is not later than the
      // saved one is refused; for example, CookingStarted after a saved CookingCompleted.
      if (lastSavedSmsSendingEvent.HasValue && currentSmsSendingEvent <= lastSavedSmsSendingEvent.Value)
      {
        return false;
      }

      // Orders delivered by the restaurant itself get no cooking-stage SMS.
      if (delivery.OrderType?.OrderServiceType == OrderServiceTypes.DeliveryByRestaurant
          && currentSmsSendingEvent.In(DeliverySmsSendingEventType.CookingStartedStatus,
            DeliverySmsSendingEventType.CookingCompletedStatus))
      {
        return false;
      }

      // A client who opted out gets nothing, while an order with no client is not blocked by this
      // check.
      if (delivery.Client != null && !delivery.Client.ReceivesOrderStatusNotifications)
      {
        return false;
      }

      if (currentSmsSendingEvent == DeliverySmsSendingEventType.DeliveredStatus)
      {
        // A delivered SMS is dropped if on-way or a later stage was already sent, or if the
        // delivery time is missing or at least 30 minutes old.
        if ((lastSavedSmsSendingEvent.HasValue &&
             lastSavedSmsSendingEvent.Value >= DeliverySmsSendingEventType.TransportOnWayStatus) ||
            !IsSmsActualByTime(delivery.ActualDeliverTime))
        {
          return false;
        }
      }

      if (currentSmsSendingEvent == DeliverySmsSendingEventType.TransportOnWayStatus &&
          !IsSmsActualByTime(delivery.ActualDeliverTime))
      {
        return false;
      }


      return !string.IsNullOrEmpty(deliverySettings.SmsNotificationTemplates.GetTemplate(currentSmsSendingEvent));
    }

    private static bool IsSmsActualByTime(DateTime? timeToCheck)
    {
      // A null time counts as stale, and the value is compared against local DateTime.Now.
      return timeToCheck.HasValue && DateTime.Now - timeToCheck.Value < SmsActualTimeout;
    }

    public void Dispose()
    {
      this.resourcesHolder.Dispose();
    }

    private void InitSubscribers()
    {
      // This subject injects the settings fetched from the host into the same stream as later
      // change notifications.
      var deliverySettingsChanged = new Subject<IDeliverySettings>();
      // Publish/RefCount lets the enabled and disabled filters share one upstream subscription, so
      // the Do side effects run once per settings value. DistinctUntilChanged emits only when the
      // enabled flag flips.
      IObservable<bool> smsNotificationEnabled = PluginContext.Notifications.DeliverySettingsChanged
        .Merge(deliverySettingsChanged)
        .Do(settings => this.hostDeliverySettings = settings)
        .Do(SmsTemplatesRunner.UpdateCachedTemplates)
        .Publish()
        .RefCount()
        .Select(settings => settings.IsAnySmsNotificationEnabled())
        .DistinctUntilChanged()
        .Publish()
        .RefCount();

      IObservable<bool> whenSmsNotificationsEnabled = smsNotificationEnabled.Where(c => c);
      IObservable<bool> whenSmsNotificationsDisabled = smsNotificationEnabled.Where(c => !c);

      var scheduler = new EventLoopScheduler();
      // Each switch to enabled opens a subscription to order changes that ends at the next
      // disable. ObserveOn puts handling on the single scheduler thread.
      IDisposable subscriber = whenSmsNotificationsEnabled
        .SelectMany(PluginContext.Notifications.DeliveryOrderChanged.TakeUntil(whenSmsNotificationsDisabled))
        .ObserveOn(scheduler)
        .Subscribe(this.DeliveryChangedHandler);

      // This is pushed after Subscribe so the initial settings reach the pipeline. Completing the
      // subject doesn't complete the Merge while DeliverySettingsChanged is still open.
      deliverySettingsChanged.OnNext(PluginContext.Operations.GetHostDeliverySettings());
      deliverySettingsChanged.OnCompleted();
      deliverySettingsChanged.Dispose();

      this.resourcesHolder.Add(subscriber);
      this.resourcesHolder.Add(scheduler);
    }

    private void InitStorage()
    {
      string pluginStorageDirectory = PluginContext.Integration.GetDataStorageDirectoryPath();
      this.storage = new StateStorage(System.IO.Path.Combine(pluginStorageDirectory, "NotificationStateStore.sdf"));
      this.resourcesHolder.Add(this.storage);
      // Rows past their expiration are purged once, at construction.
      this.storage.CleanupOldData();
    }
  }
}
