// Stand-in for the troubleshooter: its WCF service (BasicHttpBinding on port 8510) that zips the Front's log files for the dates asked.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Troubleshooter
{
    [DataContract(Name = "CollectDataRequest", Namespace = "http://schemas.datacontract.org/2004/07/Brarovo.Front.Api.Transport.TroubleShooterService")]
    public sealed class CollectDataRequest
    {
        [DataMember] public DateTime FromDate { get; set; }
        [DataMember] public DateTime ToDate { get; set; }
        [DataMember] public Guid[] DataCollectorsId { get; set; }
    }

    [ServiceContract(Name = "ITroubleshooterWcfService", Namespace = "http://tempuri.org/")]
    public interface ITroubleshooterWcfService
    {
        [OperationContract(Action = "http://tempuri.org/ITroubleshooterWcfService/CollectData", ReplyAction = "http://tempuri.org/ITroubleshooterWcfService/CollectDataResponse")]
        Stream CollectData(CollectDataRequest request);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class TroubleshooterService : ITroubleshooterWcfService, IDisposable
    {
        public const string Address = "http://localhost:8510/TroubleshooterWcfService/";
        // The data collectors this machine has: the Front's logs (<data>/logs/front-yyyy-MM-dd.log, by the day in the name) and
        // the Front's data files (<data>/*, by the day they were last written).
        public static readonly Guid FrontLogsCollector = new Guid("6d1c3f0e-8a52-4b7e-9f14-2c0b5e7a9d31");
        public static readonly Guid FrontDataCollector = new Guid("0b9e4a27-3c1d-4f68-a5e2-7d8c1f9b6e40");

        private readonly string dataDirectory;
        private readonly List<CollectDataRequest> requests = new List<CollectDataRequest>();
        private ServiceHost host;

        public TroubleshooterService(string frontDataDirectory)
        {
            dataDirectory = frontDataDirectory ?? throw new ArgumentNullException(nameof(frontDataDirectory));
        }

        public IReadOnlyList<CollectDataRequest> Requests { get { lock (requests) return requests.ToArray(); } }

        public void Start()
        {
            host = new ServiceHost(this);
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.AddServiceEndpoint(typeof(ITroubleshooterWcfService), new BasicHttpBinding { MaxReceivedMessageSize = 50 * 1024 * 1024 }, Address);
            host.Open();
        }

        public Stream CollectData(CollectDataRequest request)
        {
            if (request == null)
                throw new FaultException("The collect data request is empty.");
            lock (requests)
                requests.Add(request);
            var collectors = request.DataCollectorsId?.Length > 0 ? request.DataCollectorsId : new[] { FrontLogsCollector, FrontDataCollector };
            var unknown = collectors.Where(id => id != FrontLogsCollector && id != FrontDataCollector).ToArray();
            if (unknown.Length > 0)
                throw new FaultException($"Unknown data collector(s): {string.Join(", ", unknown)}.");
            if (request.FromDate.Date > request.ToDate.Date)
                throw new FaultException($"FromDate {request.FromDate:yyyy-MM-dd} is after ToDate {request.ToDate:yyyy-MM-dd}.");
            var logs = Path.Combine(dataDirectory, "logs");
            var files = (collectors.Contains(FrontLogsCollector) && Directory.Exists(logs)
                    ? Directory.GetFiles(logs, "front-*.log").Where(file => InRange(LogDay(file), request)).Select(file => ("logs/" + Path.GetFileName(file), file))
                    : Enumerable.Empty<(string, string)>())
                .Concat(collectors.Contains(FrontDataCollector) && Directory.Exists(dataDirectory)
                    ? Directory.GetFiles(dataDirectory).Where(file => InRange(File.GetLastWriteTime(file), request)).Select(file => (Path.GetFileName(file), file))
                    : Enumerable.Empty<(string, string)>())
                .OrderBy(file => file.Item1).ToArray();
            Console.WriteLine($"CollectData {request.FromDate:yyyy-MM-dd}..{request.ToDate:yyyy-MM-dd}: {string.Join(", ", files.Select(file => file.Item1))}");
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                foreach (var (name, file) in files)
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var entry = archive.CreateEntry(name).Open())
                        source.CopyTo(entry);
            zip.Position = 0;
            return zip;
        }

        private static DateTime? LogDay(string file) =>
            DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file).Substring("front-".Length), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var day) ? day : (DateTime?)null;

        private static bool InRange(DateTime? time, CollectDataRequest request) => time?.Date >= request.FromDate.Date && time?.Date <= request.ToDate.Date;

        public void Dispose()
        {
            if (host?.State == CommunicationState.Opened)
                host.Close();
            host = null;
        }
    }
}
