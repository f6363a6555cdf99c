/*
 * Adds a free-form Tag string to the Entity Designer property grid. The TagFactory export creates
 * a TagProperty for each selected element, and that property reads and writes an attribute on the
 * element's XML.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using FensaFen.Core;
using Microsoft.Data.Entity.Design.Extensibility;
using FensaFen.EntityModel.Edm.Metadata;

namespace FensaFen.VisualStudio.OM.Designer {

  internal class TagProperty {
    public TagProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
    }

    [DisplayName("Tag")]
    [Description("A free form string value.")]
    [DefaultValue("")]
    [Category("DevForce Code Generation")]
    public string Tag {
      get {
        return XHelper.GetAttributeAsString(_parent, IBConstants.Tag.XAttributeName);
      }
      // The write happens inside a designer change scope. Complete must run before the scope is
      // disposed for the edit to be kept.
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Tag")) {
          XHelper.SetAttribute(_parent, IBConstants.Tag.XAttributeName, value, "");
          scope.Complete();
        }
      }
    }
    private PropertyExtensionContext _context;
    private XElement _parent;
  }

  /// <summary>
  /// Shared creation policy means MEF keeps one factory instance. Each CreateProperty call still
  /// returns a new wrapper for the selected element.
  /// </summary>
  [PartCreationPolicy(CreationPolicy.Shared)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [EntityDesignerExtendedProperty(
      EntityDesignerSelection.Property |
      EntityDesignerSelection.NavigationProperty |
      EntityDesignerSelection.EntityType |
      EntityDesignerSelection.ComplexType |
      EntityDesignerSelection.Association |
      EntityDesignerSelection.Function |
      EntityDesignerSelection.FunctionImport)]
  internal class TagFactory : IEntityDesignerExtendedProperty {

    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new TagProperty(element, context);
    }

  }

}
