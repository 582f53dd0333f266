// Stand-in for the Front's restaurant data: reference entities read from restaurant.json and linked by id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Newtonsoft.Json;

namespace FrontHost.Entities
{
    public abstract class Entity : IEntity
    {
        public Guid Id { get; set; }
        public override bool Equals(object obj) => obj is Entity other && other.GetType() == GetType() && other.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
    }

    public abstract class Named : Entity
    {
        public string Name { get; set; }
        public override string ToString() => $"{Name} ({Id})";
    }

    public sealed class Restaurant : Entity, IRestaurant, ICurrencySettings, IAddressShowTypeSettings
    {
        public string CompanyName { get; set; }
        public string CurrencySymbol { get; set; }
        public decimal MinimumDenomination { get; set; }
        public bool UseNewAddressFormat { get; set; }
        ICurrencySettings IRestaurant.Currency => this;
        IAddressShowTypeSettings IRestaurant.AddressShowTypeSettings => this;
        bool IAddressShowTypeSettings.UseNewFormat => UseNewAddressFormat;
        NumberFormatInfo ICurrencySettings.FormatInfo
        {
            get
            {
                var format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                format.CurrencySymbol = CurrencySymbol ?? format.CurrencySymbol;
                return format;
            }
        }
    }

    public sealed class Conception : Named, IConception { public string Code { get; set; } }
    public sealed class TerminalsGroup : Named, ITerminalsGroup { }
    public sealed class Terminal : Named, ITerminal { public string Address { get; set; } }
    public sealed class Role : Named, IRole { public bool Courier { get; set; } }
    public sealed class ProductCategory : Named, IProductCategory { }
    public sealed class ProductSize : Named, IProductSize { }
    public sealed class ProductGroup : Named, IProductGroup { }
    public sealed class OrderType : Named, IOrderType { public OrderServiceTypes OrderServiceType { get; set; } public bool IsDefaultForServiceType { get; set; } }
    public sealed class PaymentType : Named, IPaymentType { public PaymentTypeKind Kind { get; set; } public bool CanBeExternalProcessed { get; set; } }
    public sealed class PriceCategory : Named, IPriceCategory { public bool CanApplyManually { get; set; } }
    public sealed class MarketingSource : Named, IMarketingSource { }
    public sealed class DeliveryCancelCause : Named, IDeliveryCancelCause { }
    public sealed class RemovalType : Named, IRemovalType { public WriteoffType WriteoffType { get; set; } }
    public sealed class DonationType : Named, IDonationType { }
    public sealed class City : Named, ICity { }
    public sealed class Region : Named, IRegion { }
    public sealed class Table : Entity, ITable { public int Number { get; set; } }
    public sealed class Section : Named, IRestaurantSection { public List<Table> Tables { get; set; } = new List<Table>(); IReadOnlyList<ITable> IRestaurantSection.Tables => Tables; }
    public sealed class TransportSettings : ITransportSettings { public bool Enabled { get; set; } public string ServerUri { get; set; } }

    public sealed class DiscountType : Named, IDiscountType
    {
        public decimal Percent { get; set; }
        public bool CanApplySelectively { get; set; }
        public bool DiscountByFlexibleSum { get; set; }
    }

    public sealed class DiscountCard : IDiscountCard
    {
        public string CardNumber { get; set; }
        public Guid DiscountTypeId { get; set; }
        public IDiscountType DiscountType { get; set; }
    }

    public sealed class DeliverySettings : IDeliverySettings
    {
        public DeliveryPaymentTimeOption DeliveryPaymentTimeOption { get; set; }
        public DeliverySmsNotificationTemplates SmsNotificationTemplates { get; set; } = new DeliverySmsNotificationTemplates();
        public bool BeepOnDeliveriesUpdate { get; set; }
        public List<Guid> AutoAdditionProductIds { get; set; } = new List<Guid>();
        public int DefaultDeliveryDurationMinutes { get; set; } = 60;
    }

    public sealed class User : Named, IUser
    {
        public string CellPhone { get; set; }
        public bool IsSessionOpen { get; set; }
        public List<Guid> RoleIds { get; set; } = new List<Guid>();
        public Guid? ScheduleRoleId { get; set; }
    }

    public sealed class Street : Named, IStreet
    {
        public Guid CityId { get; set; }
        public string ExternalId { get; set; }
        public ICity City { get; set; }
    }

    public sealed class FoodValue : IFoodValue
    {
        public decimal Fat { get; set; }
        public decimal Protein { get; set; }
        public decimal Carbohydrate { get; set; }
        public decimal Caloricity { get; set; }
    }

    public sealed class ModifierRule : ISimpleModifier, IChildModifier
    {
        public Guid ProductId { get; set; }
        public IProduct Product { get; set; }
        public int DefaultAmount { get; set; }
        public int FreeOfChargeAmount { get; set; }
        public bool HideIfDefaultAmount { get; set; }
    }

    public sealed class GroupModifierRule : IGroupModifier
    {
        public Guid ProductGroupId { get; set; }
        public IProductGroup ProductGroup { get; set; }
        public List<ModifierRule> Items { get; set; } = new List<ModifierRule>();
        IReadOnlyList<IChildModifier> IGroupModifier.Items => Items;
    }

    public sealed class Product : Named, IProduct
    {
        public string FullName { get; set; }
        public string ForeignName { get; set; }
        public string KitchenName { get; set; }
        public string Number { get; set; }
        public string Description { get; set; }
        public string DescriptionForeign { get; set; }
        public decimal Price { get; set; }
        public ProductType Type { get; set; }
        public bool IsActive { get; set; } = true;
        public Guid? CategoryId { get; set; }
        public IProductCategory Category { get; set; }
        public FoodValue FoodValue { get; set; } = new FoodValue();
        public Dictionary<Guid, decimal> SizePrices { get; set; } = new Dictionary<Guid, decimal>();
        public List<ModifierRule> SimpleModifiers { get; set; } = new List<ModifierRule>();
        public List<GroupModifierRule> GroupModifiers { get; set; } = new List<GroupModifierRule>();
        IFoodValue IProduct.FoodValue => FoodValue;
        ICompoundItemTemplate IProduct.Template => null;
        public IReadOnlyList<IGroupModifier> GetGroupModifiers(IPriceCategory priceCategory) => GroupModifiers;
        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IPriceCategory priceCategory) => SimpleModifiers;
        // Templated modifiers come from compound item templates; the restaurant's products have none.
        public IReadOnlyList<ITemplatedModifierParams> GetTemplatedModifiersParams() => Array.Empty<ITemplatedModifierParams>();
        public decimal PriceFor(IProductSize size) => size != null && SizePrices.TryGetValue(size.Id, out var price) ? price : Price;
    }

    // The JSON root: everything the Front knows about its restaurant before any order exists.
    public sealed partial class RestaurantData
    {
        public Restaurant Restaurant { get; set; }
        public Conception Conception { get; set; }
        public TerminalsGroup TerminalGroup { get; set; }
        public List<Terminal> Terminals { get; set; } = new List<Terminal>();
        public string Fingerprint { get; set; }
        public TransportSettings TransportSettings { get; set; } = new TransportSettings();
        public DeliverySettings DeliverySettings { get; set; } = new DeliverySettings();
        public Guid DefaultUserId { get; set; }
        public List<Role> Roles { get; set; } = new List<Role>();
        public List<User> Users { get; set; } = new List<User>();
        public List<ProductCategory> ProductCategories { get; set; } = new List<ProductCategory>();
        public List<ProductSize> ProductSizes { get; set; } = new List<ProductSize>();
        public List<ProductGroup> ProductGroups { get; set; } = new List<ProductGroup>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<OrderType> OrderTypes { get; set; } = new List<OrderType>();
        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
        public List<DiscountType> DiscountTypes { get; set; } = new List<DiscountType>();
        public List<DiscountCard> DiscountCards { get; set; } = new List<DiscountCard>();
        public List<PriceCategory> PriceCategories { get; set; } = new List<PriceCategory>();
        public List<MarketingSource> MarketingSources { get; set; } = new List<MarketingSource>();
        public List<DeliveryCancelCause> DeliveryCancelCauses { get; set; } = new List<DeliveryCancelCause>();
        public List<RemovalType> RemovalTypes { get; set; } = new List<RemovalType>();
        public List<DonationType> DonationTypes { get; set; } = new List<DonationType>();
        public List<Section> Sections { get; set; } = new List<Section>();
        public List<City> Cities { get; set; } = new List<City>();
        public List<Region> Regions { get; set; } = new List<Region>();
        public List<Street> Streets { get; set; } = new List<Street>();

        public static RestaurantData Load(string path)
        {
            var data = JsonConvert.DeserializeObject<RestaurantData>(File.ReadAllText(path ?? throw new ArgumentNullException(nameof(path))));
            if (data.Restaurant == null || data.TerminalGroup == null || data.Terminals.Count == 0)
                throw new InvalidDataException($"{path}: restaurant, terminalGroup and terminals are required.");
            foreach (var product in data.Products)
            {
                product.Category = Find(data.ProductCategories, product.CategoryId);
                foreach (var rule in product.SimpleModifiers.Concat(product.GroupModifiers.SelectMany(g => g.Items)))
                    rule.Product = Require(data.Products, rule.ProductId, path);
                foreach (var group in product.GroupModifiers)
                    group.ProductGroup = Require(data.ProductGroups, group.ProductGroupId, path);
            }
            foreach (var card in data.DiscountCards)
                card.DiscountType = Require(data.DiscountTypes, card.DiscountTypeId, path);
            foreach (var street in data.Streets)
                street.City = Require(data.Cities, street.CityId, path);
            return data;
        }

        internal static T Find<T>(IEnumerable<T> entities, Guid? id) where T : class, IEntity => id == null ? default(T) : entities.FirstOrDefault(e => e.Id == id);

        private static T Require<T>(IEnumerable<T> entities, Guid id, string path) where T : class, IEntity =>
            Find(entities, id) ?? throw new InvalidDataException($"{path}: {typeof(T).Name} {id} is referenced but not defined.");
    }
}
