/*
 * Two tests edit a model. The first builds its classes from a PostgreSQL schema, then renames a
 * class and a property, adds a relation of a class to itself, turns the lookup table into an enum
 * and undoes the class from its backup. The second, on a class made by hand, checks that the enum
 * id property follows the column it is set to.
 */
using System.Linq;
using Xunit;

namespace FensaFen.DevTools.Orm.Tests {
  public class EditTests {

    [Fact]
    public void RenameAddRelationMarkEnumAndUndo() {
      // The schema is dropped and made again so each run starts from the same two tables. Status
      // has two rows, which become the enum members; customer.status_id has the only foreign key,
      // and referred_by has none.
      TestSupport.RunSql("drop schema if exists orm_edit cascade; create schema orm_edit;" +
        "create table orm_edit.status (id int primary key, label varchar(20) not null);" +
        "insert into orm_edit.status values (1, 'Open'), (2, 'In progress');" +
        "create table orm_edit.customer (id int primary key, full_name varchar(40), status_id int references orm_edit.status(id), referred_by int);");
      using (TestSupport.Licensed()) {
        var root = TestSupport.NewRoot();
        var source = TestSupport.AddPgSource(root);
        // AddClasses makes a class for each table of orm_edit and builds relations from their
        // foreign keys, so the model starts with one relation, customer to status.
        TestSupport.AddClasses(root, source, source.SchemaHelper.SchemaProvider.GetMetaTables("orm_edit", 100, false));
        var customer = root.MetaEntities.Single(e => e.SourceName == "customer");
        var status = root.MetaEntities.Single(e => e.SourceName == "status");

        customer.ClassName = "Client";
        customer.MetaProperties.GetByRdbColumnName("full_name").Name = "FullName";
        Assert.Equal("customer", customer.OldClassName);
        Assert.True(customer.Modified);

        // a relation of the class to itself on a column without a foreign key
        TestSupport.AddRelation(root, customer, "id", customer, "referred_by");
        // The foreign-key relation and this one make two. The self relation puts both of its ends
        // on customer, which then has three relation properties.
        Assert.Equal(2, root.MetaRelations.Count);
        Assert.Equal(3, customer.MetaRelationProperties.Count);

        status.MetaTable.EnumDescriptionColumnName = "label";
        status.IsEnumEntity = true;
        // Member names come from the label column, with its space turned into an underscore ("In
        // progress" gives "In_progress"); Id is the key value as a string.
        Assert.Equal(new[] { "Open", "In_progress" }, status.MetaEnums.Select(e => e.Name).ToArray());
        Assert.Equal("1", status.MetaEnums[0].Id);

        // undo of the class, as the Undo Class command does it
        var restored = customer.DeserializeBackupEntity();
        // The class from the backup takes the edited one's place. It is then read again against
        // the schema in Undo mode, and the relation properties of every class are built again.
        root.ReplaceMetaEntity(customer, restored);
        source.SchemaHelper.UpdateFromDs(restored, root.ShouldUpdateRelationSchemas, SchemaHelper.UpdateFromDsType.Undo);
        root.UpdateAllRelationProperties();
        Assert.Equal("customer", restored.ClassName);
        Assert.Equal("full_name", restored.MetaProperties.GetByRdbColumnName("full_name").Name);
        // Same proves the model now holds the restored object and not the edited one.
        Assert.Same(restored, root.MetaEntities.Single(e => e.SourceName == "customer"));
      }
    }

    [Fact]
    public void EnumIdPropertyReadBeforeItsColumnIsSetFollowsTheColumn() {
      var root = TestSupport.NewRoot();
      var status = TestSupport.AddTableEntity(root, "Status", "status", "id", "System.Int32", "label", "System.String");
      Assert.Equal("", status.MetaTable.EnumIdPropertyName);

      status.MetaTable.EnumIdColumnName = "id";
      // Setting only the column name is enough: EnumIdProperty finds the property mapped to column
      // "id", which AddTableEntity renamed to "Id".
      Assert.Same(status.MetaProperties.GetByRdbColumnName("id"), status.MetaTable.EnumIdProperty);
      Assert.Equal("Id", status.MetaTable.EnumIdPropertyName);
    }
  }
}
