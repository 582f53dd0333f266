// Stand-in for the Front API contract: products, sizes, groups, modifiers and price categories.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Common;

namespace Brarovo.Front.Api.Data.Assortment
{
    public interface IProduct : IEntity
    {
        string Name { get; }
        string FullName { get; }
        string ForeignName { get; }
        string KitchenName { get; }
        string Number { get; }
        string Description { get; }
        string DescriptionForeign { get; }
        decimal Price { get; }
        ProductType Type { get; }
        bool IsActive { get; }
        IProductCategory Category { get; }
        IFoodValue FoodValue { get; }
        ICompoundItemTemplate Template { get; }
        IReadOnlyList<IGroupModifier> GetGroupModifiers(IPriceCategory priceCategory);
        IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IPriceCategory priceCategory);
        IReadOnlyList<ITemplatedModifierParams> GetTemplatedModifiersParams();
    }

    public interface IProductCategory : IEntity
    {
        string Name { get; }
    }

    public interface IFoodValue
    {
        decimal Fat { get; }
        decimal Protein { get; }
        decimal Carbohydrate { get; }
        decimal Caloricity { get; }
    }

    public interface IProductSize : IEntity
    {
        string Name { get; }
    }

    public interface IProductGroup : IEntity
    {
        string Name { get; }
    }

    public interface ISimpleModifierBase
    {
        IProduct Product { get; }
    }

    public interface ISimpleModifier : ISimpleModifierBase
    {
        int DefaultAmount { get; }
        int FreeOfChargeAmount { get; }
    }

    public interface IChildModifierBase
    {
        IProduct Product { get; }
    }

    public interface IChildModifier : IChildModifierBase
    {
        int DefaultAmount { get; }
        int FreeOfChargeAmount { get; }
        bool HideIfDefaultAmount { get; }
    }

    public interface IGroupModifier
    {
        IProductGroup ProductGroup { get; }
        IReadOnlyList<IChildModifier> Items { get; }
    }

    public interface ICompoundItemTemplate : IEntity
    {
        string Name { get; }
        IReadOnlyList<IGroupModifier> GetCommonGroupModifiers(IPriceCategory priceCategory);
        IReadOnlyList<ISimpleModifier> GetCommonSimpleModifiers(IPriceCategory priceCategory);
        IReadOnlyList<IGroupModifier> GetSplittableGroupModifiers(IPriceCategory priceCategory);
        IReadOnlyList<ISimpleModifier> GetSplittableSimpleModifiers(IPriceCategory priceCategory);
    }

    public interface ITemplatedModifierParams
    {
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
        int DefaultAmount { get; }
        int FreeOfChargeAmount { get; }
    }

    public interface IPriceCategory : IEntity
    {
        string Name { get; }
        bool CanApplyManually { get; }
    }

    public sealed class ProductAndSize : IEquatable<ProductAndSize>
    {
        public ProductAndSize(IProduct product, IProductSize productSize)
        {
            Product = product ?? throw new ArgumentNullException(nameof(product));
            ProductSize = productSize;
        }

        public IProduct Product { get; }
        public IProductSize ProductSize { get; }

        public bool Equals(ProductAndSize other) => other != null && Product.Id == other.Product.Id && ProductSize?.Id == other.ProductSize?.Id;
        public override bool Equals(object obj) => Equals(obj as ProductAndSize);
        public override int GetHashCode() => Product.Id.GetHashCode() ^ (ProductSize?.Id.GetHashCode() ?? 0);
    }

    public enum ProductType
    {
        Dish,
        Goods,
        Modifier,
        Service
    }
}
