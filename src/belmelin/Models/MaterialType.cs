/*
 * Material type with only its id, reached from a product material.
 */
namespace fenvavo_serve_dotnet.Models
{
    public class MaterialType
    {
        public int MaterialTypeId { get; set; }
    }
}
