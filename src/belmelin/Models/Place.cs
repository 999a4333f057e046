/*
 * Place with a name; the place search matches it by prefix.
 */
namespace fenvavo_serve_dotnet.Models
{
    public class Place
    {
        public int PlaceId { get; set; }
        public string Name { get; set; }
    }
}
