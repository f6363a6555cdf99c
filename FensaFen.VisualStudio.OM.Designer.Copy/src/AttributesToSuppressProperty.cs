/*
 * Exposes an "Attributes to Suppress" flags setting in the Entity Designer's property grid for
 * conceptual properties and navigation properties, stored as an XML attribute on the selected
 * element. The MEF-exported factory is registered for both selections and wraps each selected
 * XElement and its context in a new AttributesToSuppressProperty. The getter reads the enum
 * attribute with AttributeType.None as the fallback, and the setter writes it inside a designer
 * change scope; FlagsEnumConverter lets the grid edit the value as a combination of flags.
 */
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel;

namespace FensaFen.VisualStudio.OM.Designer {
  /// <summary>
  /// AttributesToSuppressProperty defines a property on a property or navigation property in the Entity Designer.
  /// </summary>
  internal class AttributesToSuppressProperty {
    /// <summary>
    /// The model element whose attribute backs the property; every read and write goes straight to
    /// it.
    /// </summary>
    private XElement _parent;
    private PropertyExtensionContext _context;

    public AttributesToSuppressProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
    }

    [
    DisplayName("Attributes to Suppress"),
    Description("Kind of attributes to generate"),
    Category("DevForce Code Generation"),
    DefaultValue(AttributeType.None),
    TypeConverter(typeof(FlagsEnumConverter))
    ]
    public AttributeType AttributeType {
      get {
        return _parent.GetAttributeAsEnum(IBConstants.AttributesToSuppress.XAttributeName, AttributeType.None);
      }
      set {
        // The write runs inside a named change scope so it passes through the designer's change
        // handling; Complete is reached only if SetAttribute returns without throwing.
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Attributes to Suppress")) {
          _parent.SetAttribute(IBConstants.AttributesToSuppress.XAttributeName, value, AttributeType.None);
          scope.Complete();
        }
      }
    }
  }

  /// <summary>
  /// AttributesToSuppressNameFactory creates the instance of the AttributesToSuppressProperty
  /// </summary>
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.ConceptualModelProperty | EntityDesignerSelection.ConceptualModelNavigationProperty)]
  [PartCreationPolicy(CreationPolicy.Shared)]
  class AttributesToSuppressNameFactory : IEntityDesignerExtendedProperty {

    /// <summary>
    /// The factory is shared, but each call builds a new wrapper bound to the element and context
    /// passed in, so no state carries over between selections.
    /// </summary>
    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new AttributesToSuppressProperty(element, context);
    }
  }
} 
