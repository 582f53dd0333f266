// Stand-in for the Front API contract: the extensions namespace the plug-in imports (it calls none of its methods).
namespace Brarovo.Front.Api.Extensions
{
    public static class FrontApiExtensions
    {
    }
}
