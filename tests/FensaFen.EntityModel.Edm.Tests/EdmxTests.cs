using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FensaFen.EntityModel.Edm.Metadata;
using Xunit;

// The tests share static state (licence state, the fake backing store, metadata stores), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FensaFen.EntityModel.Edm.Tests {
  public class EdmxTests {
    internal static string ShopEdmx {
      // This is resolved against the base directory, so the result does not depend on the working
      // directory.
      get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shop.edmx"); }
    }

    internal static EdmxWrapper LoadShop() {
      IEnumerable<CompilerError> errors;
      var edmx = EdmxWrapper.LoadFrom(ShopEdmx, out errors);
      // Load errors fail the test here, so callers always get a model that loaded cleanly.
      Assert.Empty(errors);
      return edmx;
    }

    [Fact]
    public void LoadFromGivesWrappersAnnotationsAndTableColumnMapping() {
      var csdl = LoadShop().Csdl;

      // The names are sorted, so load order is not assumed.
      Assert.Equal(new[] { "Customer", "Order" }, csdl.EntityTypes.Select(t => t.Name).OrderBy(n => n));
      Assert.Single(csdl.AssociationTypes);
      // These three come from annotations in the model.
      Assert.Equal("ShopManager", csdl.EntityManagerName);
      Assert.Equal("Shop", csdl.DataSourceKeyName);
      Assert.Equal("shop-tag", csdl.Tag);

      var customer = csdl.EntityTypes.Single(t => t.Name == "Customer");
      var name = customer.EdmProperties.Single(p => p.Name == "Name");
      Assert.Equal("Client name", name.DisplayName);
      Assert.Equal("Orders", customer.NavigationProperties.Single().Name);
      // Table, schema and column come from the mapping and differ from the entity names.
      Assert.Equal("tblCustomer", customer.DbTableName);
      Assert.Equal("sales", customer.DbSchemaName);
      Assert.Equal("CustName", name.DbColumnName);
    }
  }
}
