/*
 * Holds a product's descriptive data: its names and descriptions, including foreign ones, kitchen
 * name, nutrition values, price, number and category name. All values are set once by the full
 * constructor without checks, so any string may be null. The parameterless constructor leaves
 * strings null and numbers zero.
 */
using System;

namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class Product
    {
        private readonly Guid id;
        private readonly string name;
        private readonly string fullName;
        private readonly string description;
        private readonly string foreignName;
        private readonly string descriptionForeign;
        private readonly string kitchenName;
        /// <summary>
        /// The four food values are decimals stored as given; nothing here checks their range or
        /// units.
        /// </summary>
        private readonly decimal foodValueFat;
        private readonly decimal foodValueProtein;
        private readonly decimal foodValueCarbohydrate;
        private readonly decimal foodValueCaloricity;
        /// <summary>
        /// The product's own price, separate from OrderItem.Price on an order line. Both are kept,
        /// so the two can differ.
        /// </summary>
        private readonly decimal price;
        /// <summary>
        /// A string rather than a number, so leading zeros and letters are kept and sorting is
        /// textual; for example, "010" sorts before "9".
        /// </summary>
        private readonly string number;
        /// <summary>
        /// The category is held only by name, with no id or reference to a category object.
        /// </summary>
        private readonly string categoryName;

        public Product()
        {
        }

        /// <summary>
        /// The arguments follow the field order. Neighbouring parameters share types (six strings,
        /// then four decimals), so swapped positional arguments still compile.
        /// </summary>
        public Product(Guid id,
	                   string name,
	                   string fullName,
	                   string description,
	                   string foreignName,
	                   string descriptionForeign,
	                   string kitchenName,
	                   decimal foodValueFat,
	                   decimal foodValueProtein,
	                   decimal foodValueCarbohydrate,
	                   decimal foodValueCaloricity,
	                   decimal price,
	                   string number,
	                   string categoryName)
        {
            this.id = id;
            this.name = name;
            this.fullName = fullName;
            this.description = description;
            this.foreignName = foreignName;
            this.descriptionForeign = descriptionForeign;
            this.kitchenName = kitchenName;
            this.foodValueFat = foodValueFat;
            this.foodValueProtein = foodValueProtein;
            this.foodValueCarbohydrate = foodValueCarbohydrate;
            this.foodValueCaloricity = foodValueCaloricity;
            this.price = price;
            this.number = number;
            this.categoryName = categoryName;
        }

        public Guid Id
        {
            get { return id; }
        }

        public string Name
        {
            get { return name; }
        }

        public string FullName
        {
            get { return fullName; }
        }

        public string Description
        {
            get { return description; }
        }

        public string ForeignName
        {
            get { return foreignName; }
        }

        public string DescriptionForeign
        {
            get { return descriptionForeign; }
        }

        public string KitchenName
        {
            get { return kitchenName; }
        }

        public decimal FoodValueFat
        {
            get { return foodValueFat; }
        }

        public decimal FoodValueProtein
        {
            get { return foodValueProtein; }
        }

        public decimal FoodValueCarbohydrate
        {
            get { return foodValueCarbohydrate; }
        }

        public decimal FoodValueCaloricity
        {
            get { return foodValueCaloricity; }
        }

        public decimal Price
        {
            get { return price; }
        }

        public string Number
        {
            get { return number; }
        }

        public string CategoryName
        {
            get { return categoryName; }
        }
    }
}
