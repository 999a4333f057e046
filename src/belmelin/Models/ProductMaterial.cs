/*
 * Links a product, by ProductId, to one material type; a product lists these in ProductMaterials.
 */
namespace fenvavo_serve_dotnet.Models
{
    public class ProductMaterial
    {
        public int ProductMaterialId { get; set; }
        public int ProductId { get; set; }
        public int MaterialTypeId { get; set; }
        public MaterialType MaterialType { get; set; }
    }
}
