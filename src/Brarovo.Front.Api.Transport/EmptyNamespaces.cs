// Namespaces imported by the update-order processors (Priority), the Cancel* processors (OrderProcessing) and
// StopListChangeNotifier (Brarovo.ObjectModel); none of their types is used by them, so they are declared empty.
namespace Brarovo.Front.Api.Transport.Priority
{
}

namespace Brarovo.Front.Api.Transport.OrderProcessing
{
}

namespace Brarovo.ObjectModel
{
}
