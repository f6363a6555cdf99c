/*
 * Lets the designer surface edit an integer limit on classes per generated file, stored on the
 * model's entity container. The wrapper's constructor swaps the selected element for its
 * container, and both the getter and the setter use IBConstants.MaxClassesPerFile.DefaultValue as
 * the fallback and default argument.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;

namespace FensaFen.VisualStudio.OM.Designer {
  internal class MaxClassesPerFileProperty {

    public MaxClassesPerFileProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = SchemaHelper.GetEntityContainer(parent);
    }
    private XElement _parent;

    #region MaxClassesPerFile
    /// <summary>
    /// DefaultValue(100) only tells the property grid when to show the value as changed; the stored
    /// fallback comes from the constant instead.
    /// </summary>
    [DisplayName("Max. Classes Per File")]
    [DefaultValue(100)]
    [Description("The maximum number of classes that a generated file will contain after code generation.")]
    [Category("DevForce Code Generation")]
    public int MaxClassesPerFile {
      get {
        return _parent.GetAttributeAsInt(IBConstants.MaxClassesPerFile.XAttributeName, IBConstants.MaxClassesPerFile.DefaultValue);
      }
      set {
        // No range check is made, so zero or negative numbers are written as entered.
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Max. Classes Per File")) {
          _parent.SetAttribute(IBConstants.MaxClassesPerFile.XAttributeName, value, IBConstants.MaxClassesPerFile.DefaultValue);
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
  internal class MaxClassesPerFileFactory : IEntityDesignerExtendedProperty {
    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      if (SchemaHelper.ShouldCreateProperty(element) == false) return null;
      return new MaxClassesPerFileProperty(element, context);
    }
  }
}
