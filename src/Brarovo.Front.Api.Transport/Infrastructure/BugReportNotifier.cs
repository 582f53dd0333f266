/*
 * Sends error reports as an XML body in an HTTP POST to the configured bug report URL, and
 * throttles reports for broker-unreachable exceptions. SendMessage decides whether to send, calls
 * SendImpl to build the request and write the body, then performs the request by getting and
 * closing the response. Any exception along the way is logged, not thrown. The throttling state is
 * the time of the last broker-unreachable report, kept on the one shared instance returned by
 * Instance.
 */
namespace Brarovo.Front.Api.Transport.Infrastructure
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Xml;

    using global::Brarovo.Front.Api.Data.Organization;
    using global::Brarovo.Front.Api.Transport.Extensions;
    using global::RabbitMQ.Client.Exceptions;

    /// <summary>
    /// Отправляет отчёты об ошибках. Отчёты о недоступности брокера отправляются
    /// не чаще интервала, заданного в конфигурации.
    /// </summary>
    public sealed class BugReportNotifier
    {
        #region Properties

        /// <summary>
        /// Instance reads Value once, when the type is initialized, so every caller shares one
        /// object and one throttling timestamp.
        /// </summary>
        private static readonly Lazy<BugReportNotifier> CachedInstance = new Lazy<BugReportNotifier>();
        public static BugReportNotifier Instance { get; } = CachedInstance.Value;

        #endregion

        #region Fields

        /// <summary>
        /// Stays null until the first broker-unreachable report is sent; holds local time from
        /// DateTime.Now.
        /// </summary>
        private DateTime? lastSpecifyExceptionDateTime;

        #endregion

        #region Methods

        public void SendMessage(Exception exception, ReportExceptionType errorType)
        {
            try
            {
                bool IsSpecifyException(Exception t)
                {
                    // Only BrokerUnreachableException is throttled; every other exception type is
                    // reported each time.
                    return t is BrokerUnreachableException;
                }

                bool IsSpecifyExceptionNullOrMore(DateTime? lastDateTime)
                {
                    if (lastDateTime == null)
                    {
                        return true;
                    }
                    
                    var elapsed = DateTime.Now.Subtract(lastDateTime.Value);
                    
                    // The comparison is strict. With an interval of 10 minutes and a last report
                    // at 12:00, an exception at 12:05 is ignored and one at 12:11 is sent.
                    return elapsed > PluginContextEx.Config.BugReportNotifierForSpecifyExceptionIntervalMinutes;
                }

                if (!IsSpecifyException(exception) || IsSpecifyExceptionNullOrMore(lastSpecifyExceptionDateTime))
                {
                    // GetResponse performs the request that SendImpl has already written. The
                    // response body is never read, and Close releases the connection.
                    SendImpl(exception, errorType)
                        .GetResponse()
                        .Close();
                    PluginContextEx.Log.Info("Error report was sent.");
                }
                else
                {
                    PluginContextEx.Log.Warn(string.Format(
                                                 "Exception was ignored for report sending. ExceptionType = {0}, ExceptionMessage = {1}",
                                                 exception.GetType(),
                                                 exception.Message));
                }

                // This line is reached only if sending succeeded or the exception was ignored. An
                // exception thrown while sending jumps to the catch, so a failed report does not
                // restart the interval.
                if (IsSpecifyException(exception) && IsSpecifyExceptionNullOrMore(lastSpecifyExceptionDateTime))
                {
                    lastSpecifyExceptionDateTime = DateTime.Now;
                }
            }
            catch (Exception e)
            {
                // Any exception, including DNS, config or HTTP failures, ends here, so callers
                // never see it.
                PluginContextEx.Log.Error("Sending error report failed.", e);
            }
        }

        private HttpWebRequest SendImpl(Exception exception, ReportExceptionType errorType)
        {
            // The cast throws if the configured URL does not give an HTTP or HTTPS request.
            var httpWebRequest = (HttpWebRequest) WebRequest.Create(PluginContextEx.Config.BugReportUrl);
            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/x-www-form-urlencoded";
            httpWebRequest.Credentials = CredentialCache.DefaultNetworkCredentials;

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            // Takes the first address the host resolves to, which may be IPv4 or IPv6. An empty
            // list throws, and SendMessage catches it.
            var ip = Dns.GetHostEntry(Dns.GetHostName()).AddressList[0];
            var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            var message = $"TerminalGroupId: {PluginContextEx.Config.TerminalGroup.Id}";

            // Disposing the writer and the stream completes the request body, and this must happen
            // before SendMessage calls GetResponse.
            using (var outStream = httpWebRequest.GetRequestStream())
            using (var xmlWriter = new XmlTextWriter(outStream, Encoding.UTF8))
            {
                xmlWriter.WriteStartElement("bugreport");
                WriteText(xmlWriter, "text", exception != null ? exception.ToString() : string.Empty);
                // The "g" format uses the current culture's short date and short time.
                WriteText(xmlWriter, "date", DateTime.Now.ToString("g"));
                WriteText(xmlWriter, "comment", message);
                WriteText(xmlWriter, "errortype", Enum.GetName(typeof(ReportExceptionType), errorType));
                WriteText(xmlWriter, "server", restaurant.CompanyName);
                WriteText(xmlWriter, "ip", ip.ToString());
                WriteText(xmlWriter, "ComputerName", Environment.MachineName);
                WriteText(xmlWriter, "UserDomainName", Environment.UserDomainName);
                WriteText(xmlWriter, "UserName", Environment.UserName);
                // Only the whole hours of the standard offset are sent, so +05:30 becomes "5" and
                // daylight saving is not reflected.
                WriteText(xmlWriter, "TimeZone", TimeZoneInfo.Local.BaseUtcOffset.Hours.ToString());
                WriteText(xmlWriter, "ClientType", "Brarovo.Front.Api.Transport");
                WriteText(xmlWriter, "Version", versionInfo.FileVersion);

                var credentials = PluginContext.Operations.GetCredentials();
                var user = PluginContext.Operations.GetUser(credentials);
                // The reporting user comes from the plugin's current credentials. A failure here
                // occurs after part of the body is written and is still caught by SendMessage.
                WriteText(xmlWriter, "user", user.Name);

                xmlWriter.WriteEndElement();
            }

            return httpWebRequest;
        }

        private void WriteText(XmlWriter xmlWriter, string tag, string text)
        {
            xmlWriter.WriteStartElement(tag);
            // WriteString escapes markup characters, so exception text cannot break the XML.
            xmlWriter.WriteString(text);
            xmlWriter.WriteEndElement();
        }

        #endregion
    }
}
