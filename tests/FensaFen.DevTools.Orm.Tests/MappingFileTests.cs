using System.IO;
using System.Linq;
using Xunit;

// The tests share process-wide state (the licence state, OrmHelper, the settings): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FensaFen.DevTools.Orm.Tests {
  public class MappingFileTests {

    [Fact]
    public void SaveAndOpenKeepClassesPropertiesAndRelations() {
      var dir = TestSupport.NewTempDir();
      var root = TestSupport.NewRoot();
      var customer = TestSupport.AddTableEntity(root, "Customer", "customer", "id", "System.Int32", "full_name", "System.String");
      var order = TestSupport.AddTableEntity(root, "Orders", "orders", "id", "System.Int32", "customer_id", "System.Int32");
      TestSupport.AddRelation(root, customer, "Id", order, "CustomerId");
      Assert.True(root.Modified);

      // save as: a new file name, then save again over it (the first file is kept aside)
      root.FileName = Path.Combine(dir, "Model.orm");
      Assert.Equal(string.Empty, root.Save(dir));
      root.Modified = false;
      var backup = root.Save(dir);
      Assert.True(File.Exists(backup));

      var read = OrmRoot.Initialize(Path.Combine(dir, "Model.orm"));
      Assert.False(read.Modified);
      Assert.Equal("Sample.Model", read.Namespace);
      Assert.Equal(new[] { "Customer", "Orders" }, read.MetaEntities.Select(e => e.ClassName).ToArray());
      var readOrder = read.MetaEntities[1];
      Assert.Equal(new[] { "Id", "CustomerId" }, readOrder.MetaProperties.Select(p => p.Name).ToArray());
      Assert.Equal("customer_id", readOrder.MetaProperties[1].RdbColumnName);
      Assert.True(readOrder.MetaProperties[0].IsPrimaryKeyColumn);
      var relation = read.MetaRelations.Single();
      Assert.Equal("Id", relation.ColumnPairs[0].ParentProperty.Name);
      Assert.Same(readOrder.MetaProperties[1], relation.ColumnPairs[0].ChildProperty);
      Assert.Equal(new[] { "Orders" }, read.MetaEntities[0].MetaRelationProperties.Select(p => p.Name).ToArray());
      Assert.Equal(new[] { "Customer" }, readOrder.MetaRelationProperties.Select(p => p.Name).ToArray());

      // outside Visual Studio (no DTE) there is no solution to take the mapping file or the schema options from
      OrmHelper.Initialize(null);
      Assert.Equal(string.Empty, OrmHelper.Instance.GetOrmFileName());
      Assert.False(OrmHelper.Instance.FetchUISchemaOptions(read));

      // new: a fresh model with only its default data source
      var fresh = OrmRoot.Initialize(null);
      Assert.Empty(fresh.MetaEntities);
      Assert.Equal("default", fresh.MetaDataSources.Single().Key);
    }

    [Fact]
    public void ARelationMarkedToCreateItsConstraintKeepsTheMarkInTheFile() {
      var dir = TestSupport.NewTempDir();
      var root = TestSupport.NewRoot();
      var customer = TestSupport.AddTableEntity(root, "Customer", "customer", "id", "System.Int32");
      var order = TestSupport.AddTableEntity(root, "Orders", "orders", "id", "System.Int32", "customer_id", "System.Int32");
      TestSupport.AddRelation(root, customer, "Id", order, "CustomerId").ConstraintEnforced = true;
      root.FileName = Path.Combine(dir, "Model.orm");
      root.Save(dir);

      var read = OrmRoot.Initialize(Path.Combine(dir, "Model.orm"));
      Assert.True(read.MetaRelations.Single().ConstraintEnforced);
    }
  }
}
