/*
 * Checks the metadata built from the Shop test model's EF6 workspace: entity types with their
 * keys, entity sets and foreign-key links, the one relation between Order and Customer, and the
 * instances the template class lists.
 */
using System.Linq;
using FensaFen.EntityModel.Edm.Metadata;
using FensaFen.EntityModel.Edm.Tests.Shop;
using Xunit;

namespace FensaFen.EntityModel.Edm.Tests {
  public class MetadataBuilderTests {
    [Fact]
    public void BuildEntityModelMetadataGivesEntityTypesKeysAndRelations() {
      var workspace = EdmxTests.LoadShop().MetadataWorkspace;
      // Loading Customer's assembly maps the CLR types into the workspace, so each EntityType can
      // be compared with typeof(Customer) or typeof(Order).
      workspace.LoadFromAssembly(typeof(Customer).Assembly);

      var model = EntityMetadataBuilder.BuildEntityModelMetadata(workspace);

      var customer = model.EntityMetadataCollection.Single(m => m.EntityType == typeof(Customer));
      var order = model.EntityMetadataCollection.Single(m => m.EntityType == typeof(Order));
      Assert.Equal(new[] { "Id" }, customer.KeyProperties.Select(p => p.Name));
      Assert.Equal("ShopEntities.Orders", order.DefaultEntitySetName);
      Assert.Equal("Customer", order.DataProperties.Single(p => p.Name == "CustomerId").RelatedNavigationPropertyName);

      var relation = model.EntityRelationCollection.Single();
      Assert.Equal("FK_Order_Customer", relation.Name);
      // Role1 is the Order side, which holds the foreign key CustomerId; Role2 is Customer.
      Assert.Equal(typeof(Order), relation.Role1.EntityType);
      Assert.Equal(typeof(Customer), relation.Role2.EntityType);
      Assert.Equal(new[] { "CustomerId" }, relation.Role1.Properties.Select(p => p.Name));
    }

    [Fact]
    public void TheTemplateClassListsItsTemplates() {
      Assert.Equal(new object[] { DevForceTemplate.Standard, DevForceTemplate.CodeFirst, DevForceTemplate.DoNotGenerate },
        DevForceTemplate.GetInstances().Cast<object>());
    }
  }
}
