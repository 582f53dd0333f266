/*
 * WCF client for the troubleshooter service, built from a binding and address the caller supplies.
 * CollectData sends a date range and the ids of data collectors and returns the service's data as
 * a stream for the caller to read and close. ComputerInfo and RunApplicationResult are empty data
 * contracts.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Brarovo.Front.Api.Transport.TroubleShooterService
{
    public class TroubleshooterWcfServiceClient : ClientBase<ITroubleshooterWcfService>
    {
        public TroubleshooterWcfServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public Stream CollectData(CollectDataRequest request)
        {
            return Channel.CollectData(request);
        }
    }

    [DataContract]
    public class CollectDataRequest
    {
        [DataMember]
        public DateTime FromDate { get; set; }

        [DataMember]
        public DateTime ToDate { get; set; }

        [DataMember]
        public Guid[] DataCollectorsId { get; set; }
    }

    [DataContract]
    public class ComputerInfo
    {
    }

    [DataContract]
    public class RunApplicationResult
    {
    }
}
