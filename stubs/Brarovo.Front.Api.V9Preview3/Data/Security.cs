// Stand-in for the Front API contract: users and roles.
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser : IEntity
    {
        string Name { get; }
        string CellPhone { get; }
        bool IsSessionOpen { get; }
    }

    public interface IRole : IEntity
    {
        string Name { get; }
    }
}
