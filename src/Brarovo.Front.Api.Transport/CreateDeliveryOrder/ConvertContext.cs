/*
 * Holds the state for converting one order: its id, an edit session opened when the context is
 * built, and three Guid-keyed dictionaries that collect product, modifier and compound-component
 * stubs for lookup by id. The Add methods use Dictionary.Add, so a duplicate id throws
 * ArgumentException rather than replacing the earlier stub.
 */
#region

using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Editors.Stubs;

#endregion

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder
{
    public sealed class ConvertContext
    {
        public ConvertContext(IOperationService operationService, Guid orderId)
        {
            OrderId = orderId;
            EditSession = operationService.CreateEditSession();
            ProductsStub = new Dictionary<Guid, IOrderProductItemStub>();
            ModifiersStub = new Dictionary<Guid, IOrderModifierItemStub>();
            CompoundComponentsStub = new Dictionary<Guid, IOrderCompoundItemComponentStub>();
        }

        public Guid OrderId { get; private set; }

        public IEditSession EditSession { get; private set; }

        public Dictionary<Guid, IOrderProductItemStub> ProductsStub { get; private set; }

        public Dictionary<Guid, IOrderModifierItemStub> ModifiersStub { get; private set; }

        public Dictionary<Guid, IOrderCompoundItemComponentStub> CompoundComponentsStub { get; private set; }

        /// <summary>
        /// Accepts the narrower new-item stub type and stores it in the dictionary of general
        /// product stubs.
        /// </summary>
        public void AddProductStub(Guid id, INewOrderProductItemStub product) => ProductsStub.Add(id, product);

        public void AddModifierStub(Guid id, IOrderModifierItemStub modifier) => ModifiersStub.Add(id, modifier);

        public void AddCompoundComponentStub(Guid id, IOrderCompoundItemComponentStub component) => CompoundComponentsStub.Add(id, component);
    }
}
