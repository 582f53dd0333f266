/*
 * Collects log files for the terminal group in the background and reports where they were
 * uploaded. Process starts DoProcess on the thread pool and returns at once. DoProcess either asks
 * the troubleshooter service on every terminal for a zip stream, or zips matching files from the
 * local Logs directory itself. Each archive is sent by HTTP to the requested uploading address
 * under a new Guid name. SendResult then puts the resulting terminal logs and optional file list
 * on the message queue with the request's correlation ID.
 */
using iikoTransport.CommandsService.Contracts.Front;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.Properties;
using Brarovo.Front.Api.Transport.TerminalGroupData;
using Brarovo.Front.Api.Transport.TroubleShooterService;

namespace Brarovo.Front.Api.Transport.TerminalGroupData
{
    public class CollectTerminalGroupFullLogsProcessor
    {
        private readonly IMessagesQueueManager messagesQueueManager;

        public CollectTerminalGroupFullLogsProcessor(IMessagesQueueManager messagesQueueManager)
        {
            this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
        }

        /// <summary>
        /// The returned task is already complete, so the caller does not wait for collection; the
        /// outcome reaches the queue later through SendResult.
        /// </summary>
        public Task Process(CollectTerminalGroupFullLogsRequest request, Guid correlationId)
        {
            PluginContextEx.Log.Info("Start collecting logs in background...");
            Task.Run(async () =>
            {
                await DoProcess(request, correlationId);
            });
            PluginContextEx.Log.Info("Background logs collection started.");
            return Task.CompletedTask;
        }

        private async Task DoProcess(CollectTerminalGroupFullLogsRequest request, Guid correlationId)
        {
            PluginContextEx.Log.Info(
                $"Start processing {nameof(CollectTerminalGroupFullLogsProcessor)} with correlationId: {correlationId}.");

            var data = new CollectDataRequest
            {
                FromDate = request.FromDate,
                ToDate = request.ToDate,
                DataCollectorsId = request.DataCollectorsId
            };

            // CollectAllLogsByTroubleShooter goes to the terminals; every other type collects
            // locally, and only CollectAllFilesByPlugin also returns the directory listing.
            LogsCollectData result = request.LogsCollectionType != LogsCollectType.CollectAllLogsByTroubleShooter
                ? await CollectLogsByTransportPlugin(
                    collectDataRequest: data,
                    uploadingParameters: request.UploadingParameters,
                    withAllFiles: request.LogsCollectionType == LogsCollectType.CollectAllFilesByPlugin,
                    collectPatterns: request.CollectPatterns)
                : await CollectLogsByTroubleShooter(
                    collectDataRequest: data,
                    uploadingParameters: request.UploadingParameters);

            SendResult(result, correlationId);
        }

        /// <summary>
        /// Runs GetTerminalLog for every terminal and waits for all of them; because GetTerminalLog
        /// catches its own errors, one failing terminal gives an entry with a null location instead
        /// of failing the whole result.
        /// </summary>
        private async Task<LogsCollectData> CollectLogsByTroubleShooter(CollectDataRequest collectDataRequest, UploadingParameters uploadingParameters)
        {
            var terminals = PluginContext.Operations.GetTerminals();

            PluginContextEx.Log.Info($"Collecting terminals {string.Join(",", terminals.Select(terminal => terminal.Id))}.");

            // Select is lazy, so the calls start when Task.WhenAll enumerates it; the
            // troubleshooter call inside GetTerminalLog is synchronous, so those calls run one
            // after another and only the uploads can overlap.
            var collectTasks = terminals.Select(t => GetTerminalLog(t, collectDataRequest, uploadingParameters));

            return new LogsCollectData(
                terminalLogs: await Task.WhenAll(collectTasks));
        }

        private void SendResult(LogsCollectData collectResult, Guid correlationId)
        {
            Guid terminalGroupId = PluginContextEx.Config.TerminalGroup.Id;
            string terminalGroupName = PluginContextEx.Config.TerminalGroup.Name;

            // FilesInDirectory is copied to a new array, or stays null when the listing was not
            // requested.
            CollectedTerminalGroupFullLogsResponse response = new CollectedTerminalGroupFullLogsResponse(
                terminalGroupId: terminalGroupId,
                terminalGroupName: terminalGroupName,
                logs: collectResult.TerminalLogs,
                filesInDirectory: collectResult.FilesInDirectory?.ToArray());

            messagesQueueManager.UploadTerminalGroupFullLogs(response, correlationId);

            PluginContextEx.Log.Info("Terminal logs has been sent");
        }

        private async Task<TerminalLog> GetTerminalLog(ITerminal terminal,
            CollectDataRequest collectDataRequest,
            UploadingParameters uploadingParameters)
        {
            // Declared outside the try so the catch can include the address in its log.
            string? ip = null;
            try
            {
                ip = PluginContext.Operations.TryGetTerminalAddress(terminal);
                if (string.IsNullOrEmpty(ip))
                {
                    PluginContextEx.Log.Info($"Failed to get IP address for terminal {terminal.Name}.");
                    // Returns empty log.
                    return new TerminalLog(terminalName: terminal.Name, location: null);
                }

                PluginContextEx.Log.Info($"Collecting terminal {terminal.Name} with ip {ip}.");

                // GetTroubleshooterAddress returns an empty string for a value that is not an IP
                // address; the Uri constructor then throws, and the catch below turns that into an
                // empty log.
                var stream = GetTroubleshooterWcfServiceClient(ip).CollectData(collectDataRequest);
                return await UploadLogFileToStorage(stream, terminal.Name, uploadingParameters);
            }
            catch (Exception e)
            {
                PluginContextEx.Log.Error($"Failed collecting logs from terminal {terminal.Name} with ip {ip} error:{e.Message}");
                return new TerminalLog(terminalName: terminal.Name, location: null);
            }
        }

        private async Task<TerminalLog> UploadLogFileToStorage(Stream stream,
            string terminalName,
            UploadingParameters uploadingParameters)
        {
            // Each call appends "/" plus a new Guid and ".zip" to the uploading address, so every
            // upload goes to a distinct file name.
            var archiveFileAddress = uploadingParameters.UploadingAddress + "/" + Guid.NewGuid() + ".zip";
            var request = new HttpRequestMessage(new HttpMethod(uploadingParameters.HttpMethod), archiveFileAddress);
            foreach (var header in uploadingParameters.Headers)
            {
                request.Headers.Add(header.Key, header.Value);
            }
            request.Content = new StreamContent(stream);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/zip");

            // The HttpClient lives only for this request, and OperationTimeout bounds the whole
            // send.
            using (var client = new HttpClient { Timeout = uploadingParameters.OperationTimeout })
            {
                var httpResponseMessage = await client.SendAsync(request);
                if (!httpResponseMessage.IsSuccessStatusCode)
                {
                    // GetTerminalLog turns this exception into an empty log; in
                    // CollectLogsByTransportPlugin it propagates after the zip has been deleted.
                    throw new Exception(await httpResponseMessage.Content.ReadAsStringAsync());
                }
                PluginContextEx.Log.Info($"Collected {terminalName} with address:{archiveFileAddress}.");
                return new TerminalLog(terminalName, archiveFileAddress);
            }
        }

        private async Task<LogsCollectData> CollectLogsByTransportPlugin(CollectDataRequest collectDataRequest, 
            UploadingParameters uploadingParameters,
            bool withAllFiles,
            string[] collectPatterns)
        {
            // The Logs directory is the data storage path cut after its first "CashServer", with
            // "Logs" appended; for example, C:\X\CashServer\Plugins\Data gives
            // C:\X\CashServer\Logs.
            var dataStoragePath = PluginContext.Integration.GetDataStorageDirectoryPath();
            var indexOfCashServerString = dataStoragePath.IndexOf("CashServer", StringComparison.Ordinal);
            var path = Path.Combine(dataStoragePath.Substring(0, indexOfCashServerString + "CashServer".Length), "Logs");
            var mainTerminalName = "Main terminal";
            
            if(!Directory.Exists(path))
            {
                PluginContextEx.Log.Info("Could not find logs directory for logs collecting");
                // Returns empty log.
                return new LogsCollectData(new TerminalLog(terminalName: mainTerminalName, location: null));
            }

            // A leftover archive is deleted before the directory is listed, so it is neither
            // re-added nor reported in the file list.
            var zipFilePath = Path.Combine(path, "logs.zip");
            if (File.Exists(zipFilePath))
            {
                File.Delete(zipFilePath);
            }

            var patternsToFilterFiles = new List<string>();
            // Explicit patterns replace the date range entirely; an empty array leaves no pattern,
            // so no archive is made and the location is null.
            if (collectPatterns is not null)
            {
                patternsToFilterFiles.AddRange(collectPatterns);
            }
            else
            {
                // One pattern per calendar day from FromDate to ToDate inclusive, matching that
                // day's archived plugin logs; for a range covering the last three days and ending
                // today, that gives three archive patterns plus the pattern for today's live .log
                // file.
                var currentDay = collectDataRequest.FromDate.Date;
                while (currentDay <= collectDataRequest.ToDate.Date)
                {
                    // Pattern for frontOffice logs. Example: 2018-11-13-plugin-Brarovo.Front.Api.iikoTransportDb.плагин.log.zip or current day
                    // 2018-11-02-plugin-Brarovo.Front.Api.iikoTransportDb.плагин.log
                    patternsToFilterFiles.Add($"{currentDay:yyyy-MM-dd}-plugin-Brarovo\\.Front\\.Api\\.(iiko)*Transport(\\S)*\\.zip$");
                    if (currentDay == DateTime.Today.Date)
                    {
                        patternsToFilterFiles.Add("^plugin-Brarovo\\.Front\\.Api\\.(iiko)*Transport(\\S)*\\.log$");
                    }
                    currentDay = currentDay.AddDays(1);
                }
            }

            // Creating list of CurFilesInDirectory files
            var curFilesInDirectory = Directory.GetFiles(path, "*.*").Select(Path.GetFileName).ToList();

            // Adding matching files to zip arxiv
            foreach (var file in curFilesInDirectory)
            {
                // A file is added only once, on the first pattern it matches, even if several
                // match.
                foreach (var pattern in patternsToFilterFiles)
                {
                    if (IsFileMatchPattern(file, pattern))
                    {
                        AddFileToZip(Path.Combine(path, file), zipFilePath);
                        break;
                    }
                }
            }

            // Names of every file in the directory at listing time, not only the ones zipped.
            var filesList = withAllFiles ? curFilesInDirectory.ToArray() : null;

            // If there are no matching files, don't send back path to the file.
            if (!File.Exists(zipFilePath))
            {
                return new LogsCollectData(
                    terminalLog: new TerminalLog(terminalName: mainTerminalName, location: null),
                    filesInDirectory: filesList);
            }

            try
            {
                PluginContextEx.Log.Info("Collecting terminal - " + mainTerminalName);
                // The using block closes the stream before the finally runs, so the archive can be
                // deleted; the delete happens whether or not the upload succeeded.
                using (var fileStream = new FileStream(zipFilePath, FileMode.Open))
                {
                    return new LogsCollectData( await UploadLogFileToStorage(fileStream, mainTerminalName, uploadingParameters), filesInDirectory: filesList);
                }
            }
            finally
            {
                File.Delete(zipFilePath);
            }
        }

        /// <summary>
        /// Builds a new Regex for each check; a pattern matches anywhere in the file name unless it
        /// carries its own anchors.
        /// </summary>
        private bool IsFileMatchPattern(string file, string pattern)
        {
            var regex = new Regex(pattern);
            return regex.IsMatch(file);
        }

        /// <summary>
        /// Opens the archive once per file, creating it on the first call and updating it
        /// afterwards, so entries accumulate across calls.
        /// </summary>
        private void AddFileToZip(string filePath, string zipFileNamePath)
        {
            // Adding new files to an existing zip archive.
            var zipArchiveMode = File.Exists(zipFileNamePath) ? ZipArchiveMode.Update : ZipArchiveMode.Create;
            using (var zipArchive = ZipFile.Open(zipFileNamePath, zipArchiveMode))
            {
                try
                {
                    // The entry name is the bare file name, so the archive is flat.
                    zipArchive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
                }
                catch (IOException)
                {
                    // Attempt to create copy and take care of it.
                    var directoryName = Path.GetDirectoryName(filePath);
                    var extension = Path.GetExtension(filePath);
                    var fileName = Path.GetFileNameWithoutExtension(filePath);

                    if (directoryName != null)
                    {
                        // On an IOException the file is copied to a sibling with "_copied" before
                        // its extension, overwriting any earlier copy; the copy is zipped under
                        // the original name and then deleted.
                        var newPath = Path.Combine(directoryName, fileName + "_copied" + extension);

                        File.Copy(filePath, newPath, true);

                        zipArchive.CreateEntryFromFile(newPath, Path.GetFileName(filePath));
                        File.Delete(newPath);
                    }
                    else
                    {
                        PluginContextEx.Log.Error("Could not zip file to collect log - cannot get access to file");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a WCF client over basic HTTP, with the receive limit raised above the 64 KB
        /// default so a large zip stream fits in one response.
        /// </summary>
        private TroubleshooterWcfServiceClient GetTroubleshooterWcfServiceClient(string ip)
        {
            var binding = new BasicHttpBinding
            {
                MaxReceivedMessageSize = 52428800 /*=50Mb*/
            };
            var endpoint = new EndpointAddress(new Uri(GetTroubleshooterAddress(ip)));
            return new TroubleshooterWcfServiceClient(binding, endpoint);
        }

        private string GetTroubleshooterAddress(string ip)
        {
            return IPAddress.TryParse(ip, out var ipAddress)
                ? ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    ? $"http://[{ip}]:8510/TroubleshooterWcfService/"
                    : $"http://{ip}:8510/TroubleshooterWcfService/"
                : string.Empty;
        }
    }
}
