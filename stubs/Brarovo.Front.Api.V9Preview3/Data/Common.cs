// Stand-in for the Front API contract: common entity interfaces.
using System;

namespace Brarovo.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }

    public interface IVersionedEntity : IEntity
    {
        int Revision { get; }
    }
}
