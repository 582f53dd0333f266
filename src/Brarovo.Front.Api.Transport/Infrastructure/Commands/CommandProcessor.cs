/*
 * Runs a transport command through a shared pipeline and reports the outcome to the messages
 * queue. ProcessCommand creates a CommandContextLogger, lets the private Process overload skip
 * commands already executed for the same entity, and then calls the subclass's Process. It then
 * uploads a success or error status: a create-delivery status for the Orders/CreateOrder route and
 * a change status for every other route. Exceptions are mapped before they are reported. An
 * entity-in-use error becomes a requeue request, and only exception types not handled explicitly
 * are logged with their stack trace.
 */
using System;

using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Transport.DuplicateCheck;
using Brarovo.Front.Api.Transport.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.MessagesQueue;
using iikoTransport.CommandsService.Contracts.Front;
using iikoTransport.Common.Contracts;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.Transport.Infrastructure.Commands
{
	/// <summary>
	/// Process incoming command from Transport.
	/// </summary>
	/// <typeparam name="TRequest">Request contract for the command.</typeparam>
	public abstract class CommandProcessor<TRequest> where TRequest : class
	{
		/// <summary>
		/// Transport messages queue manager for enqueing Transport requests.
		/// </summary>
		protected readonly IMessagesQueueManager MessagesQueueManager;

		protected CommandProcessor(IMessagesQueueManager messagesQueueManager)
		{
			MessagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
		}

		/// <summary>
		/// Process command by contract and correlation ID.
		/// </summary>
		/// <param name="request">Command request contract.</param>
		/// <param name="route">Route for the command.</param>
		/// <param name="correlationId">Correlation ID.</param>
		/// <param name="entityId">Entity id which passed from front to transport.</param>
		public void ProcessCommand(TRequest request, string route, Guid correlationId, Guid? entityId = null)
		{
			if (request == null) throw new ArgumentNullException(nameof(request));
			if (string.IsNullOrWhiteSpace(route)) throw new ArgumentNullException(nameof(route));

			var log = new CommandContextLogger(route, correlationId);
			// Chooses which upload method reports the status; the route must match exactly,
			// including case.
			var isOrderCreate = route == "Orders/CreateOrder";

			try
			{
				log.Info("Start processing command.");

				Process(request, log, route, correlationId, entityId);

				log.Info($"Command processed successfully in {log.StopWatch.ElapsedMilliseconds} ms.");

				if (isOrderCreate)
				{
					// If this upload throws, the general handler below reports an error status for
					// the same correlation id.
					MessagesQueueManager.UploadCreateDeliveryCommandStatus(correlationId, new SuccessCommandStatus());
				}
				else
				{
					MessagesQueueManager.UploadChangeCommandStatus(correlationId, new SuccessCommandStatus());
				}
			}
			catch (EntityAlreadyInUseException exc)
			{
				// Removes the entry that DuplicateChecker holds for this route, entity and
				// correlation id before the command is reported for requeue.
				if (entityId.HasValue)
				{
					DuplicateChecker.Instance.TryRemove(route, entityId.Value, log.CorrelationId);
				}

				PluginContextEx.OrderOperationsNotifier.PostEntityAlreadyInUseNotificationToFront();

				// Wrapping the error in TransportRequeueRequiredException keeps the original
				// message, but the uploaded error type and reason come from the new exception.
				var requeueRequiredException = new TransportRequeueRequiredException(exc.Message);
				CatchCommandException(correlationId, log, requeueRequiredException, isOrderCreate);
			}
			catch (TransportException exc)
			{
				CatchCommandException(correlationId, log, exc, isOrderCreate);
			}
			catch (CloudApiClientException exc)
			{
				CatchCommandException(correlationId, log, exc, isOrderCreate);
			}
			catch (Exception exc)
			{
				// Only this handler passes true, so stack traces are logged only for exception
				// types not caught above.
				CatchCommandException(correlationId, log, exc, isOrderCreate, true);
			}
		}

		private void CatchCommandException(Guid correlationId, CommandContextLogger log, Exception exc, bool isOrderCreate, bool logStackTrace = false)
		{
			log.Error($"Command processed with exception of type {exc.GetType().Name}. {Environment.NewLine}"
				  + $"Elapsed: {log.StopWatch.ElapsedMilliseconds} ms. {Environment.NewLine}"
				  + $"Message: {exc.Message}",
				logStackTrace ? exc : null);
			var reason = exc.GetExceptionReason();
			if (isOrderCreate)
			{
				MessagesQueueManager.UploadCreateDeliveryCommandStatus(
					correlationId,
					new ErrorCommandStatus(exc.GetType().FullName, exc, reason)
				);
			}
			else
			{
				MessagesQueueManager.UploadChangeCommandStatus(
					correlationId,
					new ErrorCommandStatus(exc.GetType().FullName, exc, reason)
				);
			}
		}

		private void Process(TRequest request, CommandContextLogger log, string route, Guid correlationId, Guid? entityId)
		{
			// A null entityId skips the check. A skipped duplicate returns normally, so
			// ProcessCommand still uploads a success status for it.
			if (entityId != null && !DuplicateChecker.Instance.CanCreate(route, entityId.Value, correlationId))
			{
				log.Warn($"Current command for entity {entityId.Value} already executed; skip duplicate execution.");
				return;
			}

			Process(request, log);
		}

		/// <summary>
		/// Process incoming transport command by command contract.
		/// </summary>
		/// <param name="request">Transport request contract.</param>
		/// <param name="log">Logger for concrete transport command and context.</param>
		protected abstract void Process(TRequest request, CommandContextLogger log);
	}
}
