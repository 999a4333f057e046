/*
 * EF Core context that Program registers over PostgreSQL. Customer, User, ProductMaterial and
 * MaterialType have no set of their own and enter the model through navigations from these
 * entities.
 */
using fenvavo_serve_dotnet.Models;
using Microsoft.EntityFrameworkCore;

namespace belmelin.Data
{
    public class DorteTiaDbContext : DbContext
    {
        public DorteTiaDbContext(DbContextOptions<DorteTiaDbContext> options) : base(options)
        {
        }

        public DbSet<Order> Orders { get; set; }
        public DbSet<OrderedProduct> OrderedProducts { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<Place> Places { get; set; }
        public DbSet<Street> Streets { get; set; }
    }
}
