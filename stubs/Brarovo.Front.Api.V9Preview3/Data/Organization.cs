// Stand-in for the Front API contract: restaurant and its view settings, terminals, order types and restaurant sections.
using System.Collections.Generic;
using System.Globalization;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.View;

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IRestaurant : IEntity
    {
        string CompanyName { get; }
        ICurrencySettings Currency { get; }
        IAddressShowTypeSettings AddressShowTypeSettings { get; }
    }

    public interface ICurrencySettings
    {
        NumberFormatInfo FormatInfo { get; }
        decimal MinimumDenomination { get; }
    }

    public interface ITransportSettings
    {
        bool Enabled { get; }
        string ServerUri { get; }
    }

    public interface ITerminalsGroup : IEntity
    {
        string Name { get; }
    }

    public interface ITerminal : IEntity
    {
        string Name { get; }
    }

    public interface IConception : IEntity
    {
        string Name { get; }
        string Code { get; }
    }

    public interface IOrderType : IEntity
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
        bool IsDefaultForServiceType { get; }
    }

    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryByClient,
        // Other names of the same types, used by other parts of the plug-in.
        CommonOrder = Common,
        DeliveryOrder = DeliveryByCourier,
        DeliveryByRestaurant = DeliveryByCourier,
        DeliveryPickUp = DeliveryByClient
    }
}

namespace Brarovo.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection : IEntity
    {
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable : IEntity
    {
        int Number { get; }
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public interface IAddressShowTypeSettings
    {
        bool UseNewFormat { get; }
    }
}
