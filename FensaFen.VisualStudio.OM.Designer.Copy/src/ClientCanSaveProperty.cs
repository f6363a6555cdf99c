/*
 * Adds a "Can Save" setting to conceptual entity types in the Entity Designer, stored as an XML
 * attribute on the entity's element. The shared MEF factory, registered for the entity-type
 * selection, wraps each selected element and its context in a new ClientCanSaveProperty. The
 * wrapper reads the attribute as a TriStateBoolean with TriStateBoolean.Default as the fallback
 * and writes it inside a change scope named "Can Save"; TriStateBooleanConverter turns the value
 * into a dropdown in the grid.
 */
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel;

namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// ClientCanSaveProperty defines a property on an entity in the Entity Designer.
  /// </summary>
  internal class ClientCanSaveProperty {
    private XElement _parent;
    private PropertyExtensionContext _context;

    public ClientCanSaveProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
    }

    [
    DefaultValue("Default"),
    TypeConverter(typeof(TriStateBooleanConverter)),
    DisplayName("Can Save"),
    Description("Determines whether a client application can save entities of this type."),
    Category("DevForce Code Generation")
    ]
    public TriStateBoolean CanQuery {
      get {
        // Reads the ClientCanSave attribute, so this value is independent of the entity's Can
        // Query setting even though the member is named CanQuery.
        return _parent.GetAttributeAsEnumClass<TriStateBoolean>(IBConstants.ClientCanSave.XAttributeName, TriStateBoolean.Default);
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Can Save")) {
          _parent.SetAttributeWithEnumClass<TriStateBoolean>(IBConstants.ClientCanSave.XAttributeName, value, TriStateBoolean.Default);
          scope.Complete();
        }
      }
    }
  }

  /// <summary>
  /// CanSaveFactory creates the instance of the ClientCanSaveProperty
  /// </summary>
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.ConceptualModelEntityType)]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class CanSaveFactory : IEntityDesignerExtendedProperty {

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new ClientCanSaveProperty(element, context);
    }
  }
} 
