/*
 * Product with only its id and the materials it can be made of.
 */
namespace fenvavo_serve_dotnet.Models
{
    public class Product
    {
        public int ProductId { get; set; }
        public List<ProductMaterial> ProductMaterials { get; set; }
    }
}
