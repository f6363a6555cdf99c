// Sample Code First model: the model assembly the build task reads after it is built.
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServer;
using System.Data.Common;
namespace ShopCodeFirst {
  public class Customer : FensaFen.EntityModel.IEntity {
    public int Id { get; set; }
    public string Name { get; set; }
    FensaFen.EntityModel.EntityAspect FensaFen.EntityModel.IEntity.EntityAspect { get { return null; } }
  }
  public class ShopContext : DbContext {
    public ShopContext() : base("ShopContext") { }
    public ShopContext(string nameOrConnectionString) : base(nameOrConnectionString) { }
    public DbSet<Customer> Customers { get; set; }
  }
  /// <summary>SQL Server 2008 model without asking the server for its version.</summary>
  public class ShopConfiguration : DbConfiguration {
    public ShopConfiguration() {
      SetProviderServices(SqlProviderServices.ProviderInvariantName, SqlProviderServices.Instance);
      SetManifestTokenResolver(new FixedManifestToken());
    }
  }
  public class FixedManifestToken : IManifestTokenResolver {
    public string ResolveManifestToken(DbConnection connection) { return "2008"; }
  }
}
