/*
 * Sends error codes to a Sentry server for the terminal group. Init reads the server URL and
 * organization id from the plugin config and initializes the Sentry SDK, setting isInitialized
 * only when that succeeds; SendError does nothing until then or while reporting is disabled.
 * UpdateParams applies settings pushed from outside, writes a new organization id and URL back
 * into the config and, when the URL or the disabled flag changes, closes the SDK and reruns Init.
 */
using Sentry;
using System;
using System.Threading;
using System.Threading.Tasks;
using iikoTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.Infrastructure.BugReport
{
    public class BugReportService : IBugReportService, IDisposable
    {
        private readonly Guid terminalGroupId;
        /// <summary>
        /// Set from the config in Init or from UpdateParams; while null, reports carry no
        /// organization tag.
        /// </summary>
        private Guid? organizationId;
        private string currentUrl;
        /// <summary>
        /// Changed only by UpdateParams; it starts false, so the first Init proceeds as long as the
        /// config has a URL.
        /// </summary>
        private bool bugReportDisabled;
        /// <summary>
        /// True only after SentrySdk.Init returned without throwing; gates SendError.
        /// </summary>
        private bool isInitialized;

        public BugReportService(Guid terminalGroupId)
        {
            this.terminalGroupId = terminalGroupId;
        }

        public void Init()
        {
            // Cleared first so every early return below leaves the service unable to send,
            // including a reinit from UpdateParams after the SDK was closed.
            isInitialized = false;

            if (bugReportDisabled)
            {
                PluginContextEx.Log.Info("Bug reporting is disabled at this moment so no init process will be executed");
                return;
            }

            currentUrl = PluginContextEx.Config.BugReporterUrl;

            if (string.IsNullOrWhiteSpace(currentUrl))
            {
                PluginContextEx.Log.Info("Cannot init bug reporter service cause there is no any available server url");
                return;
            }

            // A missing or unparsable id leaves any organization id already held in place.
            if (Guid.TryParse(PluginContextEx.Config.OrganizationId, out var orgGuid))
            {
                organizationId = orgGuid;
            }

            try
            {
                SentrySdk.Init(options =>
                {
                    options.Dsn = currentUrl;
                    options.DiagnosticLevel = SentryLevel.Error;
                    options.AutoSessionTracking = true;
                    options.AttachStacktrace = false;
                    options.SendDefaultPii = false;
                    options.ReportAssembliesMode = ReportAssembliesMode.None;
                    options.TracesSampleRate = double.NaN;
                    options.EnableScopeSync = false;
                });
            }
            catch (Exception e)
            {
                PluginContextEx.Log.Error($"BugReportService init error: {e.Message}");
                return;
            }

            PluginContextEx.Log.Info($"Bug reporter service is initialized with url {currentUrl}");
            isInitialized = true;
        }

        public void SendError(ReportErrorCode code, Type errorType = null)
        {
            if (!isInitialized || bugReportDisabled)
            {
                return;
            }

            using (var cancelTokenSource = new CancellationTokenSource())
            {
                cancelTokenSource.CancelAfter(new TimeSpan(0, 0, 2));

                CancellationToken cancelToken = cancelTokenSource.Token;
                cancelToken.Register(() => PluginContextEx.Log.Error("Cancel sending report to Sentry by timeout"));

                // The capture is queued on the thread pool and the method returns without waiting
                // for it.
                Task.Run(() =>
                {
                    try
                    {
                        // The message text is the error code's name; tags identify the terminal
                        // group and, when known, the organization and the error type.
                        SentrySdk.CaptureMessage(code.ToString(), scope =>
                        {
                            scope.SetTag("terminalGroupId", terminalGroupId.ToString());
                            if (organizationId != null)
                            {
                                scope.SetTag("organizationId", organizationId.ToString());
                            }

                            if (errorType != null)
                            {
                                scope.SetTag("errorType", errorType.ToString());
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        PluginContextEx.Log.Error($"Error on sending report to Sentry: {e.Message}");
                    }
                }, cancelTokenSource.Token);
            }
        }

        /// <summary>
        /// A non-null orgId is kept and written to the config even when bugReportParams is null.
        /// </summary>
        public void UpdateParams(BugReportParams bugReportParams, Guid? orgId)
        {
          if (orgId != null)
            {
                organizationId = orgId;
                PluginContextEx.Config.SetOrganizationId(organizationId.ToString());
            }

            if (bugReportParams == null)
            {
              return;
            }

            var urlChanged = false;
            var bugReportDisabledChanged = false;
            var logString = "";

            // A blank URL is ignored so the last usable one is kept. Example: URL blank and
            // Disabled going from false to true keeps the URL, sets the flag, closes the SDK, and
            // Init then returns at its disabled check, so nothing is sent until a later update
            // enables reporting.
            if (bugReportParams.Url != currentUrl && !string.IsNullOrWhiteSpace(bugReportParams.Url))
            {
                currentUrl = bugReportParams.Url;
                PluginContextEx.Config.SetBugReportUrl(currentUrl);
                urlChanged = true;
                logString = $"Url is changed, so reinit bug reporter service with new url {bugReportParams.Url}";
            }

            if (bugReportParams.Disabled != bugReportDisabled)
            {
                bugReportDisabled = bugReportParams.Disabled;
                var state = bugReportDisabled ? "disable" : "enable";
                bugReportDisabledChanged = true;
                logString = $"Got command to {state} bug report service";
            }

            if (urlChanged || bugReportDisabledChanged)
            {
                // Closing before Init means a disabled service is left with the SDK closed, since
                // Init returns early in that case.
                SentrySdk.Close();
                PluginContextEx.Log.Info(logString);
                Init();
            }
        }

        public void Dispose()
        {
            SentrySdk.Close();
        }
    }
}
