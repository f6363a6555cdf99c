/*
 * Lets the designer edit a display name attribute on a conceptual property element, defaulting to
 * the element's own Name. The factory builds one wrapper per selected element, and the wrapper
 * reads and writes the attribute directly on that element.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;


namespace FensaFen.VisualStudio.OM.Designer {
  internal class DisplayNameProperty {

    public DisplayNameProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
    }
    private XElement _parent;

    #region DisplayName
    [Description("The display name for this property.")]
    [DefaultValue("")]
    [DisplayName("Display Name")]
    [Category("DevForce Code Generation")]
    public string DisplayName {
      get {
        return _parent.GetAttributeAsString(IBConstants.DisplayName.XAttributeName, PropertyName);
      }
      set {
        // Clearing the field resets the value to the property's Name, which is also the getter's
        // fallback and the setter's default argument; for a property named OrderDate, setting an
        // empty string stores OrderDate.
        if (String.IsNullOrEmpty(value)) {
          value = PropertyName;
        }

        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Display Name")) {
          _parent.SetAttribute(IBConstants.DisplayName.XAttributeName, value, PropertyName);
          scope.Complete();
        }
      }
    }
    /// <summary>
    /// Read on every access, so renaming the element changes the fallback at once.
    /// </summary>
    private string PropertyName {
      get {
        return _parent.GetAttributeAsString("Name");
      }
    }
    private PropertyExtensionContext _context;
    #endregion

  }
  /// <summary>
  /// Offered only for conceptual scalar properties, complex properties and complex-type properties,
  /// not the design surface.
  /// </summary>
  [EntityDesignerExtendedProperty(
    EntityDesignerSelection.ConceptualModelProperty |
    EntityDesignerSelection.ConceptualModelComplexProperty |
    EntityDesignerSelection.ConceptualModelComplexTypeProperty )]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  internal class DisplayNameFactory : IEntityDesignerExtendedProperty {
    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      if (SchemaHelper.ShouldCreateProperty(element) == false) return null;
      return new DisplayNameProperty(element, context);
    }
  }
}
