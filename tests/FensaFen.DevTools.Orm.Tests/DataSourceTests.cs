/*
 * Runs against a live PostgreSQL database through TestSupport.RunSql. Each test first drops and
 * recreates its own schema, so it starts from known tables. Inside TestSupport.Licensed(), a new
 * mapping root gets a PostgreSQL source. The source's schema provider reads the tables, and
 * AddClasses turns them into entities whose properties and relations the tests then check. The
 * last test skips Licensed() and checks how the source reports that it may not be used.
 */
using System.Linq;
using FensaFen.Rdb;
using Xunit;

namespace FensaFen.DevTools.Orm.Tests {
  public class DataSourceTests {

    /// <summary>
    /// customer has one nullable column, note. orders.customer_id references customer, which gives
    /// the single relation checked below.
    /// </summary>
    private static void CreateTables() {
      TestSupport.RunSql("drop schema if exists orm_test cascade; create schema orm_test;" +
        "create table orm_test.customer (id int primary key, full_name varchar(40) not null, note text);" +
        "create table orm_test.orders (id int primary key, customer_id int references orm_test.customer(id), placed date not null);");
    }

    [Fact]
    public void PostgreSqlSourceIsCheckedAndItsTablesBecomeClasses() {
      CreateTables();
      // the stand-ins are found among the loaded assemblies, as a host that ships them beside the mapper has them
      using (TestSupport.Licensed()) {
        var root = TestSupport.NewRoot();
        var source = TestSupport.AddPgSource(root);
        Assert.True(string.IsNullOrEmpty(source.Status), source.Status);
        Assert.True(source.CheckConnection());

        var tables = source.SchemaHelper.SchemaProvider.GetMetaTables("orm_test", 100, false);
        Assert.Equal(new[] { "customer", "orders" }, tables.Select(t => t.SqlTableName).ToArray());
        TestSupport.AddClasses(root, source, tables);

        // Entities follow the order of the tables passed in: customer, then orders.
        var customer = root.MetaEntities[0];
        var order = root.MetaEntities[1];
        Assert.Equal(new[] { "id", "full_name", "note" }, customer.MetaProperties.Select(p => p.RdbColumnName).ToArray());
        // Only id is a primary key. Only note allows null, because full_name is declared not null
        // and id is the key.
        Assert.Equal(new[] { true, false, false }, customer.MetaProperties.Select(p => p.IsPrimaryKeyColumn).ToArray());
        Assert.Equal(new[] { false, false, true }, customer.MetaProperties.Select(p => p.AllowNull).ToArray());
        // varchar maps to System.String, and the date column placed maps to System.DateTime.
        Assert.Equal("System.String", customer.MetaProperties[1].DataTypeName);
        Assert.Equal("System.DateTime", order.MetaProperties[2].DataTypeName);

        // The foreign key gives exactly one relation: customer is the parent, orders the child,
        // with a single column pair on customer_id.
        var relation = root.MetaRelations.Single();
        Assert.Same(customer, relation.ParentEntity);
        Assert.Same(order, relation.ChildEntity);
        Assert.Equal("customer_id", relation.ColumnPairs.Single().ChildProperty.RdbColumnName);
        Assert.Single(order.MetaRelationProperties);
      }
    }

    [Fact]
    public void ANotNullColumnOfTheSameNamedTableInAnotherSchemaDoesNotStopTheUpdate() {
      // Both schemas have a table named orm_nn_item. The one in public has a nullable note; the
      // one in orm_nn has label, which is not null.
      TestSupport.RunSql("drop table if exists public.orm_nn_item; drop schema if exists orm_nn cascade; create schema orm_nn;" +
        "create table public.orm_nn_item (id int primary key, note text);" +
        "create table orm_nn.orm_nn_item (id int primary key, label text not null);");
      using (TestSupport.Licensed()) {
        var root = TestSupport.NewRoot();
        var source = TestSupport.AddPgSource(root);
        // a table with no owner, as a mapping file without one has it: the search path finds public's
        TestSupport.AddClasses(root, source, new[] { new MetaTable { SqlTableName = "orm_nn_item" } });
        var item = root.MetaEntities.Single();
        // Only public's columns appear, and note keeps allowing null, so orm_nn's not-null label
        // has no effect.
        Assert.Equal(new[] { "id", "note" }, item.MetaProperties.Select(p => p.RdbColumnName).ToArray());
        Assert.Equal(new[] { false, true }, item.MetaProperties.Select(p => p.AllowNull).ToArray());
      }
    }

    [Fact]
    public void PartialRelationIsFilledWithEveryColumnOfATwoColumnForeignKey() {
      TestSupport.RunSql("drop schema if exists orm_pair cascade; create schema orm_pair;" +
        "create table orm_pair.region (country char(2), code int, primary key (country, code));" +
        "create table orm_pair.store (id int primary key, country char(2), code int, foreign key (country, code) references orm_pair.region);");
      using (TestSupport.Licensed()) {
        var root = TestSupport.NewRoot();
        root.ShouldUpdateRelationSchemas = false;  // the relation is left to be filled below
        var source = TestSupport.AddPgSource(root);
        TestSupport.AddClasses(root, source, source.SchemaHelper.SchemaProvider.GetMetaTables("orm_pair", 100, false));
        var region = root.MetaEntities.Single(e => e.SourceName == "region");
        var store = root.MetaEntities.Single(e => e.SourceName == "store");
        // The relation starts with only class ids and cardinality and has no column pairs.
        var relation = new MetaRelation { ParentClassId = region.ClassId, ChildClassId = store.ClassId, Cardinality = RelationCardinality.OneToMany };
        root.MetaRelations.Add(relation);

        // Both columns of the composite foreign key are paired, in their declared order, on the
        // child side and the parent side.
        Assert.True(source.SchemaHelper.UpdatePartialRelation(relation));
        Assert.Equal(new[] { "country", "code" }, relation.ColumnPairs.Select(p => p.ChildProperty.RdbColumnName).ToArray());
        Assert.Equal(new[] { "country", "code" }, relation.ColumnPairs.Select(p => p.ParentProperty.RdbColumnName).ToArray());
      }
    }

    /// <summary>
    /// Without Licensed() no SQL is needed, because the source gives up before it connects.
    /// </summary>
    [Fact]
    public void WithoutTheRightForOtherDatabasesTheSourceReportsItAndHasNoSchema() {
      var source = TestSupport.AddPgSource(TestSupport.NewRoot());
      Assert.Equal("PostgreSql is supported in the Enterprise version only", source.Status);
      // No schema provider is created, and CheckConnection reports false instead of trying to
      // connect.
      Assert.Null(source.SchemaHelper.SchemaProvider);
      Assert.False(source.CheckConnection());
    }
  }
}
