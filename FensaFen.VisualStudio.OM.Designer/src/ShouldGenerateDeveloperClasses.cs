/*
 * Lets the designer surface toggle a boolean attribute on the model's entity container that
 * defaults to false. The factory builds the wrapper for the designer surface selection, and the
 * wrapper's constructor swaps the selected element for its entity container, where the getter and
 * setter then work.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;

namespace FensaFen.VisualStudio.OM.Designer {
  internal class ShouldGenerateDeveloperClassesProperty {

    public ShouldGenerateDeveloperClassesProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
      _parent = SchemaHelper.GetEntityContainer(parent);
    }
    private XElement _parent;

    #region GenerateDeveloperClasses
    [DisplayName("Generate Developer Classes")]
    [Description("Whether to generate a developer class file for every entity.")]
    [Category("DevForce Code Generation")]
    [DefaultValue(false)]
    public bool GenerateDeveloperClasses {
      get {
        // An absent attribute reads as false, the same value given to DefaultValue and to the
        // setter as its default argument, so a model without the attribute reads as off.
        return _parent.GetAttributeAsBool(IBConstants.ShouldGenerateDeveloperClasses.XAttributeName, false);
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Generate Developer Classes")) {
          _parent.SetAttribute(IBConstants.ShouldGenerateDeveloperClasses.XAttributeName, value, false);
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
  internal class ShouldGenerateDeveloperClassesFactory : IEntityDesignerExtendedProperty {
    /// <summary>
    /// Returns null instead of a wrapper when SchemaHelper.ShouldCreateProperty rejects the
    /// element.
    /// </summary>
    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      if (SchemaHelper.ShouldCreateProperty(element) == false) return null;
      return new ShouldGenerateDeveloperClassesProperty(element, context);
    }
  }
}
