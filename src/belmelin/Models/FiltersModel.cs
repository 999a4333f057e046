/*
 * Filter body for order listings; a field left out applies no filter.
 */
namespace fenvavo_serve_dotnet.Models
{
    public class FiltersModel
    {
        public List<string> statuses { get; set; }
        public bool? important { get; set; }
    }
}
