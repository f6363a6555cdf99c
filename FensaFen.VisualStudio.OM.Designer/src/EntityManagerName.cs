/*
 * Lets the designer surface edit an entity-manager name kept as an attribute on the model's entity
 * container, falling back to the container's Name. The factory builds the wrapper, whose
 * constructor swaps the selected element for its entity container and captures that container's
 * Name once.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;

namespace FensaFen.VisualStudio.OM.Designer {
  internal class EntityManagerNameProperty {

    public EntityManagerNameProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = SchemaHelper.GetEntityContainer(parent);
      _containerName = _parent.GetAttributeAsString("Name");
    }
    /// <summary>
    /// Captured at construction, so this instance does not see a container rename made later.
    /// </summary>
    private string _containerName;
    private XElement _parent;

    #region EntityManagerName

    [DisplayName("EntityManager Name")]
    [Description("The name for this model and the name for the generated EntityManager subclass.  Any models with the same name in this project will be generated into the same EntityManager. ")]
    [Category("DevForce Code Generation")]
    [DefaultValue("")]
    public string EntityManagerName {
      get {
        string s = _parent.GetAttributeAsString(IBConstants.EntityManagerName.XAttributeName, _containerName);
        return s;
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("EntityManager Name")) {
          // Null or empty is turned into the container name inside the scope, so clearing the
          // field restores the default; with a container named ModelContainer, an empty entry is
          // saved and read back as ModelContainer.
          if (String.IsNullOrEmpty(value)) value = _containerName;
          _parent.SetAttribute(IBConstants.EntityManagerName.XAttributeName, value, _containerName);
          scope.Complete();
        }
      }
    }
    private PropertyExtensionContext _context;
    #endregion

  }
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.DesignerSurface)]
  [PartCreationPolicy(CreationPolicy.Shared)]
  internal class EntityManagerNameFactory : IEntityDesignerExtendedProperty {
    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      if (SchemaHelper.ShouldCreateProperty(element) == false) return null;
      return new EntityManagerNameProperty(element, context);
    }
  }
}
