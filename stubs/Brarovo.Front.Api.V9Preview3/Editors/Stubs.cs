// Stand-in for the Front API contract: stubs of entities created or changed inside an edit session.
using System;

namespace Brarovo.Front.Api.Editors.Stubs
{
    public interface IClientStub { }
    public interface INewClientStub : IClientStub { }
    public interface IOrderStub { }
    public interface INewOrderStub : IOrderStub { }
    public interface IDeliveryOrderStub : IOrderStub { }
    public interface INewDeliveryOrderStub : IDeliveryOrderStub, INewOrderStub { }
    public interface IReserveStub { }
    public interface INewReserveStub : IReserveStub { }
    public interface IOrderGuestItemStub { }
    public interface INewOrderGuestItemStub : IOrderGuestItemStub { }
    public interface IOrderCookingItemStub { }
    public interface INewOrderCookingItemStub : IOrderCookingItemStub { }
    public interface IOrderProductItemStub : IOrderCookingItemStub { }
    public interface INewOrderProductItemStub : IOrderProductItemStub, INewOrderCookingItemStub { }
    public interface IOrderCompoundItemStub : IOrderCookingItemStub { }
    public interface INewOrderCompoundItemStub : IOrderCompoundItemStub, INewOrderCookingItemStub { }
    public interface IOrderCompoundItemComponentStub { }
    public interface INewOrderCompoundItemComponentStub : IOrderCompoundItemComponentStub { }
    public interface IOrderModifierItemStub { }
    public interface INewOrderModifierItemStub : IOrderModifierItemStub { }
    public interface INewPaymentItemStub { }
    public interface INewJournalEventStub { }
}
