/*
 * Body of a status update; a null date or pxCode leaves the stored value unchanged.
 */
namespace fenvavo_serve_dotnet.Models
{
    public class UpdateOrderModel
    {
        public int OrderId { get; set; }
        public string Status { get; set; }
        public DateTime? StatusChangedDate { get; set; }
        public string pxCode { get; set; }
    }
}
