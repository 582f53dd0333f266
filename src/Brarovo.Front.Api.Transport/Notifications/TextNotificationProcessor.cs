/*
 * Handles a text notification command by writing its text to the command's context logger at the
 * requested level. Info, Warning and Error map to Info, Warn and Error.
 */
namespace Brarovo.Front.Api.Transport.Notifications
{
	using System;

	using Brarovo.Front.Api.Transport.Infrastructure.Commands;
	using Brarovo.Front.Api.Transport.MessagesQueue;

	using global::iikoTransport.NotificationsService.Contracts.Front;

	public class TextNotificationProcessor : CommandProcessor<TextNotificationRequest>
	{
		#region Constructors

		public TextNotificationProcessor(IMessagesQueueManager messagesQueueManager)
			: base(messagesQueueManager)
		{
		}

		#endregion Constructors

		protected override void Process(TextNotificationRequest request, CommandContextLogger log)
		{
			switch (request.LogLevel)
			{
				case LogLevel.Info:
					log.Info(request.Text);
					break;
				case LogLevel.Warning:
					log.Warn(request.Text);
					break;
				case LogLevel.Error:
					log.Error(request.Text);
					break;
				default:
					// Any other level throws, so that text is never logged.
					throw new ArgumentOutOfRangeException($"Unsupported log level {request.LogLevel}");
			}
		}
	}
}
