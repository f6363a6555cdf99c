/*
 * Adds a "Can Query" setting to conceptual entity types in the Entity Designer, kept as an XML
 * attribute on the entity's element. The factory, exported through MEF for the entity-type
 * selection and shared as one instance, builds a fresh wrapper around each selected element. The
 * wrapper reads the value as a TriStateBoolean enum class with TriStateBoolean.Default as the
 * fallback, and writes it inside a designer change scope; TriStateBooleanConverter shows the
 * TriStateBoolean instances as a dropdown in the property grid.
 */
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel;

namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// ClientCanQueryProperty defines a property on an entity in the Entity Designer.
  /// </summary>
  internal class ClientCanQueryProperty {
    private XElement _parent;
    private PropertyExtensionContext _context;

    public ClientCanQueryProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
    }

    [
    Category("DevForce Code Generation"),
    DisplayName("Can Query"),
    Description("Determines whether a client application can perform queries that return or involve this type."),
    TypeConverter(typeof(TriStateBooleanConverter)),
    DefaultValue("Default")
    ]
    public TriStateBoolean CanQuery {
      get {
        return _parent.GetAttributeAsEnumClass<TriStateBoolean>(IBConstants.ClientCanQuery.XAttributeName, TriStateBoolean.Default);
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Can Query")) {
          // Passing TriStateBoolean.Default alongside the value mirrors the fallback the getter
          // uses, so both sides agree on the default.
          _parent.SetAttributeWithEnumClass<TriStateBoolean>(IBConstants.ClientCanQuery.XAttributeName, value, TriStateBoolean.Default);
          scope.Complete();
        }
      }
    }
  }

  /// <summary>
  /// ClientCanQueryFactory creates the instance of the ClientCanQueryProperty
  /// </summary>
  [EntityDesignerExtendedProperty(EntityDesignerSelection.ConceptualModelEntityType)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class CanQueryFactory : IEntityDesignerExtendedProperty {

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new ClientCanQueryProperty(element, context);
    }
  }
} 
