// Stand-in for the cloud transport service's contracts: stop lists (ProductsService to the Front, ProductsUpdateService from it).
using System;

namespace iikoTransport.ProductsService.Contracts.Front
{
    public class StopListRequest
    {
        public Guid ApiLoginId { get; set; }
        public string ApiLoginName { get; set; }
    }

    public class RemoveProductsFromStopListItem
    {
        public Guid ProductId { get; set; }
        public Guid? SizeId { get; set; }
    }

    public class AddProductsToStopListItem : RemoveProductsFromStopListItem
    {
        public decimal Balance { get; set; }
    }

    public class AddProductsToStopListRequest : StopListRequest
    {
        public AddProductsToStopListItem[] Items { get; set; }
    }

    public class RemoveProductsFromStopListRequest : StopListRequest
    {
        public RemoveProductsFromStopListItem[] Items { get; set; }
    }

    public class ClearStopListRequest : StopListRequest
    {
    }
}

namespace iikoTransport.ProductsUpdateService.Contracts.Front
{
    public record Product(Guid Id, string Name, Guid? SizeId, string Number);

    public class StopListItem
    {
        public Product Product { get; set; }
        public decimal? RemainingAmount { get; set; }
        public bool IsExcluded { get; set; }
        public DateTime? ChangeDateTime { get; set; }

        public static StopListItem CreateRemaining(Product product, decimal remainingAmount, DateTime? changeDateTime) =>
            new StopListItem { Product = product, RemainingAmount = remainingAmount, ChangeDateTime = changeDateTime };

        public static StopListItem CreateExcluded(Product product, DateTime? changeDateTime) =>
            new StopListItem { Product = product, IsExcluded = true, ChangeDateTime = changeDateTime };
    }

    public record StopListUpdateRequest(bool IsFull, StopListItem[] Items, long Timestamp);
}
