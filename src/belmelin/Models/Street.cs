/*
 * Street with a name, tied to a place only by a plain PlaceId number.
 */
namespace fenvavo_serve_dotnet.Models
{
    public class Street
    {
        public int StreetId { get; set; }
        public string Name { get; set; }
        public int PlaceId { get; set; }
    }
}
