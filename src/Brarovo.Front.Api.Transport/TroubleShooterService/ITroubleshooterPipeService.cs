using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Transport.TroubleShooterService
{
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(ConfigurationName="TroubleShooterService.ITroubleshooterPipeService")]
    public interface ITroubleshooterPipeService
    {
        [OperationContractAttribute(Action="http://tempuri.org/ITroubleshooterPipeService/ExecuteApplication", ReplyAction="http://tempuri.org/ITroubleshooterPipeService/ExecuteApplicationResponse")]
        RunApplicationResult ExecuteApplication(string path, string signature, string parameters);
        
        [OperationContractAttribute(Action="http://tempuri.org/ITroubleshooterPipeService/ExecuteApplication", ReplyAction="http://tempuri.org/ITroubleshooterPipeService/ExecuteApplicationResponse")]
        Task<RunApplicationResult> ExecuteApplicationAsync(string path, string signature, string parameters);
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(ConfigurationName="TroubleShooterService.ITroubleshooterWcfService")]
    public interface ITroubleshooterWcfService
    {
        [OperationContractAttribute(Action="http://tempuri.org/ITroubleshooterWcfService/GetComputerInfo", ReplyAction="http://tempuri.org/ITroubleshooterWcfService/GetComputerInfoResponse")]
        ComputerInfo GetComputerInfo();
        
        [OperationContractAttribute(Action="http://tempuri.org/ITroubleshooterWcfService/GetComputerInfo", ReplyAction="http://tempuri.org/ITroubleshooterWcfService/GetComputerInfoResponse")]
        Task<ComputerInfo> GetComputerInfoAsync();
        
        [OperationContractAttribute(Action="http://tempuri.org/ITroubleshooterWcfService/CollectData", ReplyAction="http://tempuri.org/ITroubleshooterWcfService/CollectDataResponse")]
        System.IO.Stream CollectData(CollectDataRequest request);
        
        [OperationContractAttribute(Action="http://tempuri.org/ITroubleshooterWcfService/CollectData", ReplyAction="http://tempuri.org/ITroubleshooterWcfService/CollectDataResponse")]
        Task<System.IO.Stream> CollectDataAsync(CollectDataRequest request);
    }
}
