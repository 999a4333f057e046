/*
 * User keyed by its string Uid, which Order.Uid references.
 */
using System.ComponentModel.DataAnnotations;

namespace fenvavo_serve_dotnet.Models
{
    public class User
    {
        [Key]
        public string Uid { get; set; }
    }
}
