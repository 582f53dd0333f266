// Stand-in for the Front API contract: reasons the Front gives for failed external and payment operations.
namespace Brarovo.Front.Api
{
    public enum ExternalOperationCallingExceptionReason
    {
        OperationNotFound,
        ModuleNotFound,
        Other
    }
}

namespace Brarovo.Front.Api.UI
{
    public enum PaymentActionFailedExceptionReason
    {
        Other
    }
}
