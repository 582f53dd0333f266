// Stand-in for the cloud transport service's contracts: text notifications to the Front (NotificationsService).
namespace iikoTransport.NotificationsService.Contracts.Front
{
    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }

    public class TextNotificationRequest
    {
        public LogLevel LogLevel { get; set; }
        public string Text { get; set; }
    }
}
