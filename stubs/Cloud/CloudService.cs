// Stand-in for the cloud transport service: its HTTP API, the front's queues on the local RabbitMQ and the commands it sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using iikoTransport.RabbitMqClient;
using iikoTransport.SyncService.Contracts.Front;
using iikoTransport.SyncService.Contracts.Front.Incoming;
using iikoTransport.TransportService.Client;
using iikoTransport.TransportService.Contracts;
using iikoTransport.TransportService.Contracts.Exceptions;
using iikoTransport.Utils;
using SyncEntityType = iikoTransport.SyncService.Contracts.Front.FrontSyncEntityType;
using SubscribedEntity = iikoTransport.TransportService.Contracts.SyncSystem.FrontSyncEntityType;
using EventSubscription = iikoTransport.TransportService.Contracts.SyncSystem.EventSubscription<iikoTransport.TransportService.Contracts.SyncSystem.FrontSyncEntityType>;

namespace Cloud
{
    // What the handshake hands out; read on every call, so a test may change it between handshakes.
    public sealed class CloudOptions
    {
        public string HttpPrefix { get; set; } = "http://127.0.0.1:8080/";
        public string RabbitHost { get; set; } = "127.0.0.1";
        public string RabbitUser { get; set; } = "guest";
        public string RabbitPassword { get; set; } = "guest";
        public FrontExchangeOptions ExchangeOptions { get; set; } = FrontExchangeOptions.None;
        public bool ExchangeDisabled { get; set; }
        public bool BugReportsDisabled { get; set; } = true;
        public int? CheckUpdatesStatusFrequencySeconds { get; set; }
        public string CheckUpdatesUrl { get; set; }
        public TimeSpan HandshakeInterval { get; set; } = TimeSpan.FromSeconds(30);
        public TimeSpan? ReportAliveInterval { get; set; } = TimeSpan.FromSeconds(60);
        public LogLevel LogLevel { get; set; } = LogLevel.Debug;
        public Guid OrganizationId { get; set; } = new Guid("5c7f0a4e-2b1d-4c3a-9e8f-0d6b1a2c3e4f");
        public Dictionary<string, int[]> AllowedRequestModules { get; set; }
        public int CommandTimeoutMs { get; set; } = 60000;
        public EventSubscription[] EventSubscriptions { get; set; } =
        {
            new EventSubscription { EventEntityType = SubscribedEntity.DeliveryOrder, EventSendInterval = TimeSpan.FromSeconds(5) },
            new EventSubscription { EventEntityType = SubscribedEntity.Ride, EventSendInterval = TimeSpan.FromSeconds(5) },
            new EventSubscription { EventEntityType = SubscribedEntity.KitchenOrder, EventSendInterval = TimeSpan.FromSeconds(5) }
        };
    }

    // Fixed names, so that a one-shot "send" and the serving cloud agree.
    public static class CloudQueues
    {
        public const string In = "brarovo.front.in";
        public const string Out = "brarovo.front.out";
        public const string ReplyPrefix = "brarovo.front.reply";
        public const string Reply = ReplyPrefix + ".cloud";
        public const string CheckUpdatesRoute = "Transport/CheckUpdates";
        public const string StorageRoute = "Storage";
        public const string BugReportRoute = "crash.php";
        public const string SentryRoute = "sentry";
        public const string SentryKey = "brarovo";

        // The out queue, its "<Out>.<suffix>" queues (used with UseMultipleQueues) and the reply queue: what the cloud consumes.
        public static readonly string[] Consumed = new[] { Out }.Concat(FrontConsts.QueueSuffixes.Values.Select(suffix => $"{Out}.{suffix}")).Concat(new[] { Reply }).ToArray();
    }

    public sealed class Received
    {
        public Received(string source, string queue, string route, Guid correlationId, string body, IDictionary<string, string> headers)
        {
            Source = source;
            Queue = queue;
            Route = route ?? string.Empty;
            CorrelationId = correlationId;
            Body = body;
            Headers = headers;
        }

        public string Source { get; }
        public string Queue { get; }
        public string Route { get; }
        public Guid CorrelationId { get; }
        public string Body { get; }
        public IDictionary<string, string> Headers { get; }
        public DateTime Time { get; } = DateTime.UtcNow;

        public override string ToString() => Source == "HTTP"
            ? $"HTTP {Route} {Body}"
            : $"RMQ {Queue} {(Route.Length == 0 ? "(reply)" : Route)} {CorrelationId} {Body}";
    }

    public sealed class CloudService : IDisposable
    {
        public const string AppId = "brarovo.cloud";

        private readonly object sync = new object();
        private readonly object publishSync = new object();
        private readonly List<Received> received = new List<Received>();
        private readonly List<JObject> httpQueue = new List<JObject>();
        private readonly Dictionary<string, byte[]> uploads = new Dictionary<string, byte[]>();
        private readonly Dictionary<SyncEntityType, long> revisions = new Dictionary<SyncEntityType, long>();
        private readonly TextWriter output;
        private long httpRevision;
        private long ackedHttpRevision;
        private long sentMessagesCounter;
        private HttpListener listener;
        private IConnection connection;
        private IModel publishChannel;
        private IModel consumeChannel;

        public CloudService(CloudOptions options = null, TextWriter output = null)
        {
            Options = options ?? new CloudOptions();
            this.output = output ?? TextWriter.Null;
        }

        public CloudOptions Options { get; }

        public IReadOnlyList<Received> Received
        {
            get
            {
                lock (sync)
                    return received.ToArray();
            }
        }

        // The files uploaded to the storage, by route ("Storage/...").
        public byte[] Upload(string route)
        {
            lock (sync)
                return uploads.TryGetValue(route, out var bytes) ? bytes : null;
        }

        // Declares the queues, consumes the out and reply queues (dropping what a previous run left there) and serves HTTP.
        public void Start()
        {
            connection = CreateConnectionFactory(Options).CreateConnection("cloud");
            publishChannel = connection.CreateModel();
            publishChannel.ConfirmSelect();
            DeclareQueues(publishChannel);
            consumeChannel = connection.CreateModel();
            foreach (var queue in CloudQueues.Consumed)
            {
                consumeChannel.QueuePurge(queue);
                var consumer = new EventingBasicConsumer(consumeChannel);
                consumer.Received += (sender, args) => OnMessage(queue, args);
                consumeChannel.BasicConsume(queue, false, consumer);
            }

            listener = new HttpListener();
            listener.Prefixes.Add(Options.HttpPrefix);
            listener.Start();
            Task.Run(Listen);
        }

        // Sends a command to the plug-in: into its in queue, or (when the handshake tells it to receive incoming messages over HTTP)
        // into the list GetFrontUpdates serves. replyTo null: the cloud's reply queue. Returns the correlation id.
        public Guid Publish(string route, string jsonBody, Guid? correlationId = null, string replyTo = null, IDictionary<string, string> headers = null)
        {
            if (string.IsNullOrWhiteSpace(route))
                throw new ArgumentNullException(nameof(route));
            var id = correlationId ?? Guid.NewGuid();
            var allHeaders = CommandHeaders(Options, headers);
            // Counted are the commands sent through the queue: only the plug-in's queue processor counts what it takes (TrnNeedCount).
            if (Options.ExchangeOptions.HasFlag(FrontExchangeOptions.SendIncomeMessagesCounters) && !Options.ExchangeOptions.HasFlag(FrontExchangeOptions.ReceiveIncomingMessages))
            {
                allHeaders["TrnNeedCount"] = "true";
                Interlocked.Increment(ref sentMessagesCounter);
            }

            if (Options.ExchangeOptions.HasFlag(FrontExchangeOptions.ReceiveIncomingMessages))
            {
                var data = JToken.Parse(jsonBody);
                lock (sync)
                    httpQueue.Add(new JObject
                    {
                        ["CorrelationId"] = id, ["Route"] = route, ["Timeout"] = Options.CommandTimeoutMs,
                        ["Headers"] = JObject.FromObject(allHeaders), ["Revision"] = ++httpRevision, ["data"] = data
                    });
            }
            else
            {
                lock (publishSync)
                    PublishCommand(publishChannel, route, jsonBody, id, replyTo ?? CloudQueues.Reply, allHeaders);
            }

            output.WriteLine($"SENT {route} {id}");
            return id;
        }

        // One-shot send into the plug-in's in queue, without a serving cloud (e.g. from another terminal).
        public static Guid Send(CloudOptions options, string route, string jsonBody, Guid? correlationId = null, IDictionary<string, string> headers = null)
        {
            options = options ?? new CloudOptions();
            var id = correlationId ?? Guid.NewGuid();
            using (var connection = CreateConnectionFactory(options).CreateConnection("cloud-send"))
            using (var channel = connection.CreateModel())
            {
                channel.ConfirmSelect();
                DeclareQueues(channel);
                PublishCommand(channel, route, jsonBody, id, CloudQueues.Reply, CommandHeaders(options, headers));
                channel.Close();
            }

            return id;
        }

        // The first message received (already or within the timeout) that matches; TimeoutException if none.
        public Received WaitFor(Func<Received, bool> match, TimeSpan timeout)
        {
            if (match == null)
                throw new ArgumentNullException(nameof(match));
            var deadline = DateTime.UtcNow + timeout;
            lock (sync)
            {
                for (var seen = 0; ; )
                {
                    for (; seen < received.Count; seen++)
                        if (match(received[seen]))
                            return received[seen];
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(sync, left) && seen == received.Count)
                        throw new TimeoutException($"No matching message within {timeout}; received {received.Count}:{Environment.NewLine}" +
                                                   string.Join(Environment.NewLine, received.Skip(received.Count - 20)));
                }
            }
        }

        public void Dispose()
        {
            var prevListener = listener;
            listener = null;
            try
            {
                prevListener?.Close();
            }
            catch (ObjectDisposedException)
            {
            }

            if (connection?.IsOpen == true)
                connection.Close(TimeSpan.FromSeconds(5));
            connection?.Dispose();
            connection = null;
        }

        private static ConnectionFactory CreateConnectionFactory(CloudOptions options) => new ConnectionFactory
        {
            HostName = options.RabbitHost,
            UserName = options.RabbitUser,
            Password = options.RabbitPassword,
            AutomaticRecoveryEnabled = true
        };

        private static void DeclareQueues(IModel channel)
        {
            foreach (var queue in new[] { CloudQueues.In }.Concat(CloudQueues.Consumed))
                channel.QueueDeclare(queue, true, false, false, null);
        }

        private static Dictionary<string, string> CommandHeaders(CloudOptions options, IDictionary<string, string> headers)
        {
            var result = new Dictionary<string, string>(headers ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            if (!result.ContainsKey(MessageListener.TimeoutHeader))
                result[MessageListener.TimeoutHeader] = options.CommandTimeoutMs.ToString();
            return result;
        }

        // The layout the plug-in's MessageListener reads: route in Type, TrnTimeout header, CorrelationId, ReplyTo, AppId.
        private static void PublishCommand(IModel channel, string route, string jsonBody, Guid correlationId, string replyTo, IDictionary<string, string> headers)
        {
            if (string.IsNullOrWhiteSpace(route))
                throw new ArgumentNullException(nameof(route));
            JToken.Parse(jsonBody ?? throw new ArgumentNullException(nameof(jsonBody)));
            var properties = channel.CreateBasicProperties();
            properties.Persistent = true;
            properties.ContentType = "application/json";
            properties.ContentEncoding = "utf-8";
            properties.Type = route;
            properties.CorrelationId = correlationId.ToString();
            properties.AppId = AppId;
            if (!string.IsNullOrEmpty(replyTo))
                properties.ReplyTo = replyTo;
            properties.Headers = headers.ToDictionary(header => header.Key, header => (object)header.Value);
            channel.BasicPublish(string.Empty, CloudQueues.In, properties, Encoding.UTF8.GetBytes(jsonBody));
            channel.WaitForConfirmsOrDie(TimeSpan.FromSeconds(30));
        }

        private void Record(Received message)
        {
            lock (sync)
            {
                received.Add(message);
                output.WriteLine(message);
                Monitor.PulseAll(sync);
            }
        }

        private void OnMessage(string queue, BasicDeliverEventArgs args)
        {
            var properties = args.BasicProperties;
            var body = Encoding.UTF8.GetString(args.Body.ToArray());
            Guid.TryParse(properties.CorrelationId, out var correlationId);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in properties.Headers ?? new Dictionary<string, object>())
                headers[header.Key] = header.Value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : header.Value?.ToString();
            Record(new Received("RMQ", queue, properties.Type, correlationId, body, headers));
            consumeChannel.BasicAck(args.DeliveryTag, false);
            Task.Run(() =>
            {
                try
                {
                    Handle(properties.Type, body);
                }
                catch (Exception e)
                {
                    output.WriteLine($"RMQ {queue} {properties.Type} {correlationId} failed: {e.Message}");
                }
            });
        }

        // What the cloud does with a message besides recording it: keeps the entity revisions it got, and asks for the changes
        // an entity change notification announces.
        private string Handle(string route, string body)
        {
            switch (route)
            {
                case "Sync/NotifyEntityChanged":
                    var request = body.FromJson<NotifyEntityChangedRequest>();
                    long known;
                    lock (sync)
                        revisions.TryGetValue(request.ChangedEntity, out known);
                    var startRevision = request.FrontRevision < known ? 0 : known;
                    if (!request.ResponseExpected)
                        Publish("Dictionaries/SendEntityUpdates", new SendEntityUpdatesRequest { EntityType = request.ChangedEntity, StartRevision = startRevision }.ToJson());
                    return new NotifyEntityChangedResponse { StartRevision = startRevision }.ToJson();
                case "Orders/SaveOrderUpdates":
                    KeepRevision(SyncEntityType.DeliveryOrder, JObject.Parse(body)["Orders"]);
                    break;
                case "Rides/SaveRides":
                    KeepRevision(SyncEntityType.Ride, JObject.Parse(body)["Rides"]);
                    break;
            }

            return string.Empty;
        }

        private void KeepRevision(SyncEntityType entityType, JToken entities)
        {
            var max = entities?.Select(entity => (long?)entity["Revision"] ?? 0).DefaultIfEmpty(0).Max() ?? 0;
            lock (sync)
                revisions[entityType] = Math.Max(max, revisions.TryGetValue(entityType, out var known) ? known : 0);
        }

        private async Task Listen()
        {
            var currentListener = listener;
            while (currentListener?.IsListening == true)
            {
                HttpListenerContext context;
                try
                {
                    context = await currentListener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (listener != currentListener || !currentListener.IsListening)
                        return;
                    output.WriteLine($"HTTP listener: {e.Message}");
                    continue;
                }

                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var route = request.Url.AbsolutePath.Substring(new Uri(Options.HttpPrefix).AbsolutePath.Length).Trim('/');
            int status;
            string answer;
            try
            {
                string body;
                if (route.StartsWith(CloudQueues.StorageRoute + "/"))
                    (status, answer) = Store(request, route);
                else if (route.StartsWith(CloudQueues.SentryRoute + "/"))
                    (status, answer) = SentryEnvelope(request, route);
                else
                {
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    (status, answer) = Answer(request, route, body);
                }
            }
            catch (Exception e)
            {
                // The service's own failure: a plain 500, with no transport exception type.
                (status, answer) = (500, e.Message);
            }

            if (status >= 300 && request.HttpMethod != "GET")
                output.WriteLine($"HTTP {route} -> {status} {answer}");
            var bytes = Encoding.UTF8.GetBytes(answer);
            var response = context.Response;
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private (int, string) Answer(HttpListenerRequest request, string route, string body)
        {
            if (request.HttpMethod == "GET" && route == CloudQueues.CheckUpdatesRoute)
            {
                if (request.QueryString["appId"] != Options.RabbitUser)
                    return (401, Error("TransportException", "Unknown appId."));
                lock (sync)
                    return httpQueue.Any(item => (long)item["Revision"] > ackedHttpRevision) ? (200, "true") : (404, "false");
            }

            var headers = request.Headers.AllKeys.Where(key => key.StartsWith("Trn", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(key => key, key => request.Headers[key], StringComparer.OrdinalIgnoreCase);
            headers.TryGetValue("TrnCorrelationId", out var correlationText);
            Guid.TryParse(correlationText, out var correlationId);
            Record(new Received("HTTP", null, route, correlationId, body, headers));

            if (route == TransportServiceClient.HandshakeFrontRoute)
                return Handshake(body.FromJson<HandshakeRequest>());
            if (route == CloudQueues.BugReportRoute)
                return System.Xml.Linq.XDocument.Parse(body).Root?.Name == "bugreport" ? (200, "OK") : (400, Error("TransportException", "Not a bug report."));
            if (!headers.TryGetValue("TrnAppId", out var appId) || appId != Options.RabbitUser ||
                !headers.TryGetValue("TrnPassword", out var password) || password != Options.RabbitPassword)
                return (401, Error("TransportException", "TrnAppId/TrnPassword are not the credentials the handshake gave."));
            if (route == TransportServiceClient.GetFrontUpdatesRoute)
                return (200, GetFrontUpdates(body.FromJson<GetFrontUpdatesRequest>()));
            return (200, Handle(route, body));
        }

        // The file storage the cloud hands out upload addresses of (e.g. for collected logs): keeps each file and records its zip entries.
        private (int, string) Store(HttpListenerRequest request, string route)
        {
            if (request.HttpMethod != "PUT" && request.HttpMethod != "POST")
                return (405, Error("TransportException", $"Storage takes PUT or POST, not {request.HttpMethod}."));
            var bytes = new MemoryStream();
            request.InputStream.CopyTo(bytes);
            var entries = ZipEntries(bytes.ToArray());
            if (entries == null)
                return (400, Error("TransportException", "Not a zip file."));

            lock (sync)
                uploads[route] = bytes.ToArray();
            var headers = request.Headers.AllKeys.ToDictionary(key => key, key => request.Headers[key], StringComparer.OrdinalIgnoreCase);
            Record(new Received("HTTP", null, route, Guid.Empty, $"{request.HttpMethod} {bytes.Length} bytes, zip of [{entries}]", headers));
            return (200, "{}");
        }

        // Sentry's envelope endpoint (<dsn path>/api/<project>/envelope): records the envelope (gzip or plain JSON lines) of a client with the key.
        private (int, string) SentryEnvelope(HttpListenerRequest request, string route)
        {
            // Only the X-Sentry-Auth header is searched for the key, and any header containing it
            // passes, with no project or version check; Sentry itself also takes the key from a
            // sentry_key query parameter, which this stub answers with 401.
            if (!(request.Headers["X-Sentry-Auth"] ?? string.Empty).Contains("sentry_key=" + CloudQueues.SentryKey))
                return (401, Error("TransportException", "Unknown sentry key."));
            // Only gzip is decompressed here, and any other Content-Encoding is read as plain
            // text; Sentry also accepts other encodings such as deflate. The envelope is then
            // recorded as one string without parsing its items, where Sentry parses them and
            // rejects malformed envelopes.
            var input = request.Headers["Content-Encoding"] == "gzip" ? new System.IO.Compression.GZipStream(request.InputStream, System.IO.Compression.CompressionMode.Decompress) : request.InputStream;
            string envelope;
            using (var reader = new StreamReader(input, Encoding.UTF8))
                envelope = reader.ReadToEnd();
            Record(new Received("HTTP", null, route, Guid.Empty, envelope, new Dictionary<string, string>()));
            return (200, "{}");
        }

        // The entries of a zip file, read from its central directory ("name (size bytes)"); null if it is not a zip file.
        private static string ZipEntries(byte[] zip)
        {
            var end = zip.Length - 22;
            while (end >= 0 && BitConverter.ToUInt32(zip, end) != 0x06054b50)
                end--;
            if (end < 0)
                return null;
            var entries = new List<string>();
            for (int i = 0, at = (int)BitConverter.ToUInt32(zip, end + 16); i < BitConverter.ToUInt16(zip, end + 10); i++)
            {
                if (at + 46 > zip.Length || BitConverter.ToUInt32(zip, at) != 0x02014b50)
                    return null;
                int nameLength = BitConverter.ToUInt16(zip, at + 28);
                entries.Add($"{Encoding.UTF8.GetString(zip, at + 46, nameLength)} ({BitConverter.ToUInt32(zip, at + 24)} bytes)");
                at += 46 + nameLength + BitConverter.ToUInt16(zip, at + 30) + BitConverter.ToUInt16(zip, at + 32);
            }

            return string.Join(", ", entries);
        }

        private (int, string) Handshake(HandshakeRequest request)
        {
            if (Options.ExchangeDisabled)
                return (403, new JObject
                {
                    ["type"] = nameof(ExchangeDisabledException), ["message"] = "Exchange with the cloud is disabled for this terminal group.",
                    ["handshakeInterval"] = Options.HandshakeInterval.ToString()
                }.ToString(Formatting.None));
            var fingerprints = request?.Fingerprints?.Split(';');
            if (fingerprints == null || fingerprints.Length != 2 || fingerprints.Any(string.IsNullOrWhiteSpace))
                return (400, Error(nameof(InvalidFingerPrintsException), "Fingerprints must be \"<organization fingerprint>;<terminal group id>\"."));

            return (200, new FrontHandshakeResponse
            {
                HandshakeInterval = Options.HandshakeInterval,
                LogLevel = Options.LogLevel,
                OrganizationId = Options.OrganizationId,
                AppId = Options.RabbitUser,
                Password = Options.RabbitPassword,
                RmqNodes = new[] { Options.RabbitHost },
                QueueIn = CloudQueues.In,
                QueueOut = CloudQueues.Out,
                QueueReplyPrefix = CloudQueues.ReplyPrefix,
                ExchangeOptions = Options.ExchangeOptions,
                AllowedRequestModules = Options.AllowedRequestModules,
                EventSubscriptions = Options.EventSubscriptions,
                ReportAliveInterval = Options.ReportAliveInterval,
                UpdateParams = new FrontUpdateParams { Url = Options.CheckUpdatesUrl ?? Options.HttpPrefix + CloudQueues.CheckUpdatesRoute + "?appId={0}", PageSize = 0, SendStatusFrequency = Options.CheckUpdatesStatusFrequencySeconds },
                BugReportParams = new BugReportParams
                {
                    Disabled = Options.BugReportsDisabled,
                    Url = Options.BugReportsDisabled ? null : new UriBuilder(Options.HttpPrefix + CloudQueues.SentryRoute + "/1") { UserName = CloudQueues.SentryKey }.Uri.ToString()
                },
                SentMessagesCounter = Interlocked.Read(ref sentMessagesCounter)
            }.ToJson());
        }

        // The plug-in asks from the revision it has processed: what lies before it is acknowledged and dropped.
        private string GetFrontUpdates(GetFrontUpdatesRequest request)
        {
            lock (sync)
            {
                ackedHttpRevision = Math.Max(ackedHttpRevision, request?.Revision ?? 0);
                httpQueue.RemoveAll(item => (long)item["Revision"] <= ackedHttpRevision);
                return new JArray(httpQueue.Take(Math.Max(1, request?.PageSize ?? 1))).ToString(Formatting.None);
            }
        }

        private static string Error(string type, string message) => new JObject { ["type"] = type, ["message"] = message }.ToString(Formatting.None);
    }
}
