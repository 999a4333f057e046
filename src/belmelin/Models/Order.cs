/*
 * One order with its status fields, receipt and code strings, an optional customer, the user it
 * belongs to and its ordered products.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace fenvavo_serve_dotnet.Models
{
    public class Order
    {
        public int OrderId { get; set; }
        public DateTime CreatedDate { get; set; }
        public string Status { get; set; }
        public DateTime? StatusChangedDate { get; set; }
        public bool Important { get; set; }
        public string Receipt { get; set; }
        public string PxCode { get; set; }
        public string Uid { get; set; }
        /// <summary>
        /// Uid is a foreign key to User's string key, so an order naming a user with no row cannot
        /// be saved.
        /// </summary>
        [ForeignKey(nameof(Uid))]
        public User User { get; set; }
        public int? CustomerId { get; set; }
        public Customer Customer { get; set; }
        public List<OrderedProduct> OrderedProducts { get; set; }
    }
}
