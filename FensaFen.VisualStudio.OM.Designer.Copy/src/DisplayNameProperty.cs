/*
 * Shows a display-name field in the Entity Designer property grid for a selected conceptual
 * property and stores it as an attribute on that property's XML element.
 */
namespace FensaFen.VisualStudio.OM.Designer {
  using System;
  using System.ComponentModel;
  using System.Xml.Linq;

  using Microsoft.Data.Entity.Design.Extensibility;

  using OM = FensaFen.EntityModel.Edm.Metadata.IBConstants.DisplayName;

  internal class DisplayNameProperty {
    private XElement _parent;
    private PropertyExtensionContext _context;

    public DisplayNameProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
    }

    [DisplayName("Display Name"), Description("The display name for this property."), DefaultValue(""), Category("DevForce Code Generation")]
    public String DisplayName {
      get { return _parent.GetAttributeAsString(OM.XAttributeName, PropertyName); }
      set {
        // An empty value becomes the Name attribute, which SetAttribute also gets as its default,
        // so the attribute is removed: for Name OrderDate, setting an empty string or OrderDate
        // drops it and the getter falls back to OrderDate.
        if (String.IsNullOrEmpty(value)) {
          value = PropertyName;
        }
        using (EntityDesignerChangeScope s = _context.CreateChangeScope("Display Name")) {
          _parent.SetAttribute(OM.XAttributeName, value, PropertyName);
          s.Complete();
        }
      }
    }

    private String PropertyName {
      get { return _parent.GetAttributeAsString("Name"); }
    }
  }
}
