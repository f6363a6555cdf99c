/*
 * Lets the designer surface toggle a flag on the model's entity container, read and written as a
 * boolean attribute that defaults to true. The exported ShouldGenerateBindingAttributesNameFactory
 * builds the wrapper, whose constructor swaps the selected element for its container.
 */
using System.ComponentModel.Composition;
using System.ComponentModel;
using System.Xml.Linq;
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;

namespace FensaFen.VisualStudio.OM.Designer {
  internal class ShouldGenerateBindingAttributesProperty {

    public ShouldGenerateBindingAttributesProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = SchemaHelper.GetEntityContainer(parent);
    }
    private XElement _parent;

    #region ShouldGenerateBindingAttributes
    [DisplayName("Generate Binding Attributes")]
    [Description("Whether to generate binding attributes for entity properties.  These attributes include Bindable, Editable and Display.")]
    [Category("DevForce Code Generation")]
    [DefaultValue(true)]
    public bool ShouldGenerate {
      get {
        // An absent attribute reads as true, matching the DefaultValue(true) the property grid
        // uses and the true passed as the setter's default argument.
        return _parent.GetAttributeAsBool(IBConstants.ShouldGenerateBindingAttributes.XAttributeName, true);
      }
      set {
        // The change scope groups the write as one designer edit, committed by Complete before
        // disposal; an exception from SetAttribute leaves Complete uncalled.
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Generate Binding Attributes")) {
          _parent.SetAttribute(IBConstants.ShouldGenerateBindingAttributes.XAttributeName, value, true);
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
  internal class ShouldGenerateBindingAttributesNameFactory : IEntityDesignerExtendedProperty {
    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      if (SchemaHelper.ShouldCreateProperty(element) == false) return null;
      return new ShouldGenerateBindingAttributesProperty(element, context);
    }
  }
}
