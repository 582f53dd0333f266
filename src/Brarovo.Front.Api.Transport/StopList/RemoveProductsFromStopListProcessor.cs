/*
 * Takes products off the stop list for a cloud API login. All items are resolved to a product and
 * an optional size first, and the request fails with one combined error if any id is unknown. Each
 * resolved pair is then removed and gets a journal event tagged with the product name. The edit
 * session holding those events is submitted once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.JournalEvents;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.ProductsService.Contracts.Front;

namespace Brarovo.Front.Api.Transport.StopList
{
	public class RemoveProductsFromStopListProcessor : CommandProcessor<RemoveProductsFromStopListRequest>
	{
		public RemoveProductsFromStopListProcessor(IMessagesQueueManager messagesQueueManager) : 
            base(messagesQueueManager)
        { }

		protected override void Process(RemoveProductsFromStopListRequest request, CommandContextLogger log)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (log == null)
				throw new ArgumentNullException(nameof(log));

		    // Because validation runs up front, no removal happens when any item refers to an
		    // unknown product or size.
		    var productsAndSizes = ValidateItems(request.Items);
		    var operations = PluginContext.Operations;
            var credentials = operations.GetCredentials();
            var editSession = operations.CreateEditSession();
		    foreach (var productsAndSize in productsAndSizes)
			{
				operations.RemoveProductFromStopList(productsAndSize.product, productsAndSize.size, credentials);
				PluginContext.Log.Info(string.Format("Removing item from stop-list by ApiLogin: {0} {1}.",
					request.ApiLoginId, request.ApiLoginName));

				var journalEvent = editSession.CreateJournalEvent(
					"CloudApi",
					Severity.Information,
					"Removing item from stop-list by ApiLogin: " + request.ApiLoginName,
					DateTime.Now);
                // Product is not null here, because validation throws on any missing product.
                editSession.SetJournalEventAttribute("dish", productsAndSize.product.Name, journalEvent);
			}
            operations.SubmitChanges(editSession, credentials);
		}

	    private static (IProduct product, IProductSize size)[] ValidateItems(RemoveProductsFromStopListItem[] items)
	    {
	        var errors = new List<string>();
	        // ToArray at the end runs the lookups immediately, so the errors list is complete
	        // before it is checked.
	        var productsAndSizes = items.Select(item =>
	        {
	            var product = PluginContext.Operations.TryGetProductById(item.ProductId);
	            if (product == null) 
                    errors.Add($"Not found product with id {item.ProductId}");

	            IProductSize size = null;
	            // A null SizeId leaves size null, and that null is passed on to the removal as is.
	            if (item.SizeId != null)
	            {
	                size = PluginContext.Operations.TryGetProductSizeById(item.SizeId.Value);
	                if (size == null)
	                    errors.Add($"Not found size with id {item.SizeId}");
	            }

	            return (product, size);
	        }).ToArray();

	        if (errors.Any()) 
                throw new ArgumentException(string.Join(";", errors));

	        return productsAndSizes;
	    }
    }
}
