/*
 * Keeps the latest plugin status text with its level, and shows it as a timed front message when
 * the user presses the Transport button in the plugins menu.
 */
using System;
using iikoTransport.TransportService.Contracts;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public sealed class PluginStatus : IDisposable
    {
        /// <summary>
        /// The constructor is private, so this is the only instance, created on first use.
        /// </summary>
        public static PluginStatus Instance { get; } = new PluginStatus();

        /// <summary>
        /// Each message shown from the button stays for 15 seconds.
        /// </summary>
        private readonly TimeSpan notificationTimeout;
        private string pluginStatus;
        private LogLevel logLevel;
        private readonly IDisposable buttonBehaviour;

        private PluginStatus()
        {
            pluginStatus = string.Empty;
            notificationTimeout = TimeSpan.FromSeconds(15.0);
            logLevel = LogLevel.Normal;
            // The returned handle is kept so that Dispose can release the button.
            buttonBehaviour = PluginContext.Operations.AddButtonToPluginsMenu(
				TransportLocalResources.TransportButton, 
				_ => ShowPluginStatus());
        }

        /// <summary>
        /// Сохраняет информацию о состоянии плагина для дальнейшего отображения 
        /// </summary>
        public void Set(string newPluginStatus, LogLevel newLogLevel = LogLevel.Normal)
        {
            // Nothing is displayed here. The text is shown only when the button is pressed, and it
            // stays empty until the first Set.
            pluginStatus = newPluginStatus;
            logLevel = newLogLevel;
        }

        public void Dispose()
        {
            buttonBehaviour.Dispose();
        }
        
        /// <summary>
        /// Отображает информацию о текущем состоянии плагина 
        /// </summary>
        private void ShowPluginStatus()
        {
            // Warning and Off show as a warning and Critical as an error. Normal, Debug and any
            // other level show as a plain notification.
            switch (logLevel)
            {
                case LogLevel.Warning:
                case LogLevel.Off:
                    PluginContext.Operations.AddWarningMessage(pluginStatus, TransportLocalResources.Transport, notificationTimeout);
                    break;

                case LogLevel.Critical:
                    PluginContext.Operations.AddErrorMessage(pluginStatus, TransportLocalResources.Transport, notificationTimeout);
                    break;

                case LogLevel.Normal:
                case LogLevel.Debug:
                default:
                    PluginContext.Operations.AddNotificationMessage(pluginStatus, TransportLocalResources.Transport, notificationTimeout);
                    break;
            }
        }
    }
}
