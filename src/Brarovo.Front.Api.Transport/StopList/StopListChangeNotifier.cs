/*
 * Keeps the uploaded stop-list remaining amounts in step with local changes. On construction it
 * takes a snapshot, subscribes to change notifications and uploads the snapshot in full. Each
 * throttled notification re-reads all amounts and diffs them against the snapshot. It then logs
 * the changed and removed entries, uploads only the difference and makes the new amounts the
 * snapshot. Disposing the instance ends the subscription.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using System.Linq;
using Brarovo.Framework.Common;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.ObjectModel;

namespace Brarovo.Front.Api.Transport.StopList
{
    public sealed class StopListChangeNotifier : IDisposable
    {
        /// <summary>
        /// Holds the last amounts that were fully processed; it is replaced wholesale after each
        /// diff and never edited in place.
        /// </summary>
        private IDictionary<ProductAndSize, (decimal amount, DateTime? date)> remainingAmounts;
        private readonly IDisposable resources;
        private readonly MessagesQueueManager messagesQueueManager;
        private readonly TransportLogger logger;

        public StopListChangeNotifier(TimeSpan syncInterval, MessagesQueueManager messagesQueueManager, TransportLogger logger)
        {
            this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            remainingAmounts = PluginContext.Operations.GetStopListProductsRemainingAmounts();
            // Each notification, throttled by syncInterval, ignores its payload and fetches the
            // full current amounts again.
            resources = PluginContext.Notifications.StopListProductsRemainingAmountsChanged
                .ThrottleFirst(syncInterval)
                .Subscribe(_ => OnRemainingAmountsChanged(PluginContext.Operations.GetStopListProductsRemainingAmounts()));
            messagesQueueManager.UploadStopListUpdateFull(remainingAmounts);
        }

        private void OnRemainingAmountsChanged(IDictionary<ProductAndSize, (decimal amount, DateTime? date)> currentAmounts)
        {
            // A null argument throws before the try block, so it escapes the error logging below.
            if (currentAmounts == null)
                throw new ArgumentNullException(nameof(currentAmounts));

            try
            {
                // Example: snapshot {A: 5, B: 0} and current {A: 3, C: 0} give changed {A: 3, C:
                // 0}. A key new to the snapshot gets a default pair from SingleOrDefault, so its
                // OldAmount is null and the Where always keeps it. An entry whose amount is
                // unchanged is dropped.
                var changedStopListItems = currentAmounts
                    .GroupJoin(remainingAmounts, kvp => kvp.Key, kvp => kvp.Key,
                        (currentPair, previousPairs) => new { currentPair, previousPair = previousPairs.SingleOrDefault() })
                    .Select(x => new
                    {
                        ProductAndSize = x.currentPair.Key,
                        CurrentAmount = x.currentPair.Value.amount,
                        OldAmount = x.previousPair.Equals(default(KeyValuePair<ProductAndSize, (decimal amount, DateTime? date)>)) ? (decimal?)null : x.previousPair.Value.amount,
                        OperationDate = x.currentPair.Value.date
                    })
                    .Where(sli => sli.CurrentAmount != sli.OldAmount)
                    .ToDictionary(sli => sli.ProductAndSize, sli => (sli.CurrentAmount, sli.OperationDate));

                // Keys present in the snapshot but now gone, such as B above, are mapped to the
                // date they had in the snapshot.
                var removedProductsAndSizes = remainingAmounts
                    .Except(currentAmounts, pair => pair.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.date);

                PluginContextEx.Log.Info("Stop list changed:");

                if (changedStopListItems.Any())
                {
                    var stopListItemsNames = string.Join("; ", changedStopListItems.Select(stopListItem =>
                        $"Id: {stopListItem.Key.Product.Id}, Name: {stopListItem.Key.Product.Name}" 
                        + (string.IsNullOrEmpty(stopListItem.Key.ProductSize?.Name) ? string.Empty : " (" + stopListItem.Key.ProductSize.Name + ")")  
                        + $" - {stopListItem.Value}"));

                    PluginContextEx.Log.Info("Changed: " + stopListItemsNames + ".");
                }
                if (removedProductsAndSizes.Any())
                {
                    var productsAndSizesNames = string.Join("; ", removedProductsAndSizes.Select(productAndSize =>
                        $"Id: {productAndSize.Key.Product.Id}, Name: {productAndSize.Key.Product.Name}" +
                        (string.IsNullOrEmpty(productAndSize.Key.ProductSize?.Name) ? string.Empty : " (" + productAndSize.Key.ProductSize.Name + ")")));

                    PluginContextEx.Log.Info("Removed: " + productsAndSizesNames + ".");
                }

                // Nothing is uploaded when there is no difference, but the snapshot is still
                // replaced.
                if (changedStopListItems.Any() || removedProductsAndSizes.Any())
                    messagesQueueManager.UploadStopListUpdateInc(changedStopListItems, removedProductsAndSizes, currentAmounts);

                // This is skipped when anything above throws, so the next notification diffs
                // against the older snapshot again.
                remainingAmounts = currentAmounts;
            }
            catch (Exception e)
            {
                logger.Error("Unhandled error in StopListChangeNotifier.", e);
            }
        }

        public void Dispose()
        {
            resources.Dispose();
        }
    }
}
