/*
 * Customer with only an id, referenced through an order's optional CustomerId.
 */
namespace fenvavo_serve_dotnet.Models
{
    public class Customer
    {
        public int CustomerId { get; set; }
    }
}
