using System;
using System.Runtime.Serialization;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Assortment;

namespace Brarovo.Front.Api.Exceptions
{
    /// <summary>
    /// Исключение, вызываемое при попытке добавить неактивный продукт в заказ
    /// (вызвать метод <see cref="IOrder.AddProduct(Brarovo.Front.Api.Data.Assortment.IProduct)"/>).
    /// </summary>
    [Serializable]
    public sealed class CannotAddInactiveProductException : ConstraintViolationException
    {
        /// <summary>
        /// Создает новый экземпляр класса <see cref="CannotAddInactiveProductException"/>.
        /// </summary>
        /// <param name="product">Продукт, добавляемый в заказ.</param>
        public CannotAddInactiveProductException([NotNull] IProduct product)
            : base("Product “{0}” ({1}) is inactive. Only active products can be added to order.",
                product.Name, product.Id)
        {
            // product.Name and product.Id are read while building the base-call arguments, before
            // this line runs. A null product therefore throws NullReferenceException before the
            // constructor body starts.
            Product = product;
        }

        #region "Serialization"

        private CannotAddInactiveProductException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the product written by GetObjectData under the same "Product" key.
            Product = (IProduct) info.GetValue("Product", typeof(IProduct));
        }

        /// <summary>
        /// Задает объект <see cref="SerializationInfo"/> со сведениями об исключении.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The formatter also writes the object behind IProduct, so its runtime type must be
            // serializable or writing fails.
            info.AddValue("Product", Product);
        }

        #endregion

        /// <summary>
        /// Продукт, который нельзя было добавить в заказ.
        /// </summary>
        [PublicAPI, NotNull]
        public IProduct Product { get; private set; }
    }
}
