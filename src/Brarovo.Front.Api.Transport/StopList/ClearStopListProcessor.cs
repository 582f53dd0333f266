/*
 * Clears the whole stop list on behalf of a cloud API login. It logs who did it and records one
 * journal event in an edit session that is submitted at the end.
 */
using System;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.JournalEvents;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.ProductsService.Contracts.Front;

namespace Brarovo.Front.Api.Transport.StopList
{
	public class ClearStopListProcessor : CommandProcessor<ClearStopListRequest>
	{
		public ClearStopListProcessor(IMessagesQueueManager messagesQueueManager) : 
            base(messagesQueueManager)
        { }

		protected override void Process(ClearStopListRequest request, CommandContextLogger log)
		{
			if (request == null)
				throw new ArgumentNullException(nameof(request));
			if (log == null)
				throw new ArgumentNullException(nameof(log));

		    var operations = PluginContext.Operations;
            var credentials = operations.GetCredentials();
            var editSession = operations.CreateEditSession();

		    // The clear runs before the journal event is created, so if it throws, nothing is
		    // submitted.
		    operations.ClearStopList(credentials);
			PluginContext.Log.Info(string.Format("Stop-list clear by ApiLogin: {0} {1}.",
				request.ApiLoginId, request.ApiLoginName));

			// The returned event is not kept because no attributes are set on it, unlike the
			// per-item events of the add and remove processors.
			editSession.CreateJournalEvent(
				"CloudApi",
				Severity.Information,
				"Stop-list clear by ApiLogin: " + request.ApiLoginName,
				DateTime.Now);

            operations.SubmitChanges(editSession, credentials);
		}
	}
}
