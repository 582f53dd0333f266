// Stand-in for the Front API contract: assortment entities.
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface IProduct : IEntity
    {
        string Name { get; }
    }
}
