/*
 * Shows a bindable-mode choice in the Entity Designer property grid for a selected conceptual
 * property and keeps it as an attribute on that property's XML element. A missing or empty
 * attribute reads as BindableMode.Default.
 */
namespace FensaFen.VisualStudio.OM.Designer {
  using System.Xml.Linq;
  using System.ComponentModel;

  using Microsoft.Data.Entity.Design.Extensibility;
  using FensaFen.Core;
  using MOM = FensaFen.EntityModel.Edm.Metadata.IBConstants.BindableMode;
  using FensaFen.EntityModel.Edm.Metadata;

  internal class BindableModeProperty {
    private XElement _parent;
    private PropertyExtensionContext _context;

    public BindableModeProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
    }

    [TypeConverter(typeof(BindableModeTypeConverter)), DisplayName("Bindable Mode"), Description("The binding direction of this property."), Category("DevForce Code Generation"), DefaultValue("TwoWay")]
    public BindableMode Mode {
      get { return _parent.GetAttributeAsEnumClass(MOM.XAttributeName, BindableMode.Default); }
      set {
        using (EntityDesignerChangeScope s = _context.CreateChangeScope("Bindable Mode")) {
          // Passing BindableMode.Default as the default means choosing it removes the attribute
          // instead of writing it, so only non-default modes are stored.
          _parent.SetAttributeWithEnumClass(MOM.XAttributeName, value, BindableMode.Default);
          s.Complete();
        }
      }
    }
  }
}
