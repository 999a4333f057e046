/*
 * Pairs an order id with its ordered products and nothing else.
 */
namespace fenvavo_serve_dotnet.Models
{
    public class OrderForReceipt
    {
        public int OrderId { get; set; }
        public List<OrderedProduct> OrderedProducts { get; set; }
    }
}
