// Stand-in for the cloud transport service's contracts: plug-in statistics (PluginsService).
namespace iikoTransport.PluginsService.Contracts
{
    public record SentMessagesInfoRequest(long ServerCount, long LocalCount);
}
