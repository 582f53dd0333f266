/*
 * Collects terminal group data through the troubleshooter service on PluginContextEx, uploads the
 * resulting zip stream by HTTP, and reports back on the message queue. Process requires replyTo
 * and logs the request parameters. It then builds a response with the upload location or, on any
 * exception, one with a null location and the exception text. Either response is sent to replyTo
 * with the correlation ID.
 */
using iikoTransport.PublicApi.Contracts.Front;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.TerminalGroupData;
using Brarovo.Front.Api.Transport.TroubleShooterService;

namespace Brarovo.Front.Api.Transport.TerminalGroupData
{
    public sealed class TerminalGroupDataProcessor
    {
        private readonly IMessagesQueueManager messagesQueueManager;

        public TerminalGroupDataProcessor(IMessagesQueueManager messagesQueueManager)
        {
            this.messagesQueueManager = messagesQueueManager ?? throw new ArgumentNullException(nameof(messagesQueueManager));
        }

        public async Task Process(CollectTerminalGroupDataRequest request, Guid correlationId, string? replyTo)
        {
            // Checked before any work, so a missing reply target throws without collecting or
            // sending anything.
            if (replyTo == null) throw new ArgumentNullException(nameof(replyTo));

            PluginContextEx.Log.Info($"Start processing {nameof(CollectTerminalGroupDataRequest)} with correlationId: {correlationId}.");
            PluginContextEx.Log.Info($"FromDate: {request.FromDate}, ToDate: {request.ToDate}, " +
                                   $"DataCollectorsId: {string.Join(", ", request.DataCollectorsId)}");
            PluginContextEx.Log.Info($"HttpMethod: {request.UploadingParameters.HttpMethod}, OperationTimeout: {request.UploadingParameters.OperationTimeout}, "
                                   + $"UploadingAddress: {string.Join(", ", request.UploadingParameters.UploadingAddress)}");

            // The elapsed time is reported only in the error log.
            var sw = Stopwatch.StartNew();

            CollectTerminalGroupDataResponse collectTerminalGroupDataResponse;
            try
            {
                var data = new CollectDataRequest
                {
                    FromDate = request.FromDate,
                    ToDate = request.ToDate,
                    DataCollectorsId = request.DataCollectorsId
                };
                // Same upload steps as UploadLogFileToStorage in
                // CollectTerminalGroupFullLogsProcessor: the address plus "/", a new Guid and
                // ".zip", the request's headers, the zip content type, and OperationTimeout as the
                // client timeout.
                var stream = PluginContextEx.TroubleshooterService.CollectData(data);
                var archiveFileAddress = $"{request.UploadingParameters.UploadingAddress}/{Guid.NewGuid()}.zip";
                var httpRequestMessage = new HttpRequestMessage(
                    new HttpMethod(request.UploadingParameters.HttpMethod),
                    archiveFileAddress);
                foreach (var header in request.UploadingParameters.Headers)
                {
                    httpRequestMessage.Headers.Add(header.Key, header.Value);
                }
                httpRequestMessage.Content = new StreamContent(stream);
                httpRequestMessage.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/zip");

                using (var client = new HttpClient { Timeout = request.UploadingParameters.OperationTimeout })
                {
                    var httpResponseMessage = await client.SendAsync(httpRequestMessage);

                    if (!httpResponseMessage.IsSuccessStatusCode)
                    {
                        // A non-success status throws with the response body as its message, so it
                        // takes the same path as collection or network failures below.
                        throw new Exception(await httpResponseMessage.Content.ReadAsStringAsync());
                    }

                    // Location is the exact address the archive was sent to.
                    collectTerminalGroupDataResponse = new CollectTerminalGroupDataResponse(
                        location: archiveFileAddress, 
                        faultMessage: null);
                }
            }
            catch (Exception e)
            {
                // Logged at Info level; the full exception text, not only the message, goes into
                // faultMessage.
                PluginContextEx.Log.Info($"{nameof(CollectTerminalGroupDataRequest)} with correlationId: {correlationId} " +
                                       $"processed in {sw.ElapsedMilliseconds} ms with error: {e.Message}.");
                collectTerminalGroupDataResponse = new CollectTerminalGroupDataResponse(
                    location: null, 
                    faultMessage: e.ToString());
            }
            
            // Runs after both the success and the failure path, so an error during collection or
            // upload still produces a response.
            messagesQueueManager.UploadTerminalGroupData(collectTerminalGroupDataResponse, correlationId, replyTo);

            PluginContextEx.Log.Info($"Finish processing {nameof(CollectTerminalGroupDataRequest)} with correlationId: {correlationId}.");
        }
    }
}
