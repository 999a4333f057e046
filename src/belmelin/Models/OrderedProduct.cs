/*
 * One product line of an order, with an optional material and an integer status. Its
 * back-reference to Order forms a cycle that Program's IgnoreCycles setting leaves out of JSON.
 */
namespace fenvavo_serve_dotnet.Models
{
    public class OrderedProduct
    {
        public int OrderedProductId { get; set; }
        public int OrderId { get; set; }
        public Order Order { get; set; }
        public int ProductId { get; set; }
        public Product Product { get; set; }
        public int? ProductMaterialId { get; set; }
        public ProductMaterial ProductMaterial { get; set; }
        public int Status { get; set; }
    }
}
