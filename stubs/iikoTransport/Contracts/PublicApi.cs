// Stand-in for the cloud transport service's contracts: terminal group data collection (PublicApi).
using System;
using iikoTransport.CommandsService.Contracts.Front;

namespace iikoTransport.PublicApi.Contracts.Front
{
    public class CollectTerminalGroupDataRequest
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public Guid[] DataCollectorsId { get; set; }
        public UploadingParameters UploadingParameters { get; set; }
    }

    public class CollectTerminalGroupDataResponse
    {
        public CollectTerminalGroupDataResponse(string location, string faultMessage)
        {
            Location = location;
            FaultMessage = faultMessage;
        }

        public string Location { get; set; }
        public string FaultMessage { get; set; }
    }
}
