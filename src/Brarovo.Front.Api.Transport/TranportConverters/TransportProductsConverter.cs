using System;
using Brarovo.Front.Api.Data.Assortment;
using iikoTransport.ProductsUpdateService.Contracts.Front;

namespace Brarovo.Front.Api.Transport.TranportConverters
{
    /// <summary>
    /// Методы расширения для преобразования продуктов в контракт транспортного сервиса.
    /// </summary>
    public static class TransportProductsConverter
    {
        /// <summary>
        /// Конвертирует объект <see cref="ProductAndSize"/> в <see cref="Product"/>
        /// </summary>
        public static Product Convert(ProductAndSize productAndSize)
        {
            if (productAndSize == null)
                throw new ArgumentNullException("productAndSize");

            // Size is optional, so the size id is null when the pair has no size; the product
            // itself is read without a null check.
            return new Product(productAndSize.Product.Id, productAndSize.Product.Name, productAndSize.ProductSize?.Id, productAndSize.Product.Number);
        }
    }
}
