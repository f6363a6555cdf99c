/*
 * Adds a Bindable Mode entry to the designer's property grid, stored as an attribute on the
 * selected property element itself rather than on the entity container. The exported factory
 * builds one wrapper per selection, and the wrapper's getter and setter read and write that
 * attribute through the enum-class helpers.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;

namespace FensaFen.VisualStudio.OM.Designer {
  internal class BindableModeProperty {

    public BindableModeProperty(XElement parent, PropertyExtensionContext context) {
      _context = context;
      _parent = parent;
    }
    private XElement _parent;

    #region BindableMode

    /// <summary>
    /// Reads fall back to BindableMode.Default when the attribute is absent. Writes pass the same
    /// Default as the helper's default argument and run inside a change scope that Complete commits
    /// before the using block disposes it.
    /// </summary>
    [DisplayName("Bindable Mode")]
    [Description("The binding direction of this property.")]
    [Category("DevForce Code Generation")]
    [TypeConverter(typeof(BindableModeTypeConverter))]
    [DefaultValue("TwoWay")]
    public BindableMode Mode {
      get {
        return _parent.GetAttributeAsEnumClass<BindableMode>(IBConstants.BindableMode.XAttributeName, BindableMode.Default);
      }
      set {
        using (EntityDesignerChangeScope scope = _context.CreateChangeScope("Bindable Mode")) {
          _parent.SetAttributeWithEnumClass<BindableMode>(IBConstants.BindableMode.XAttributeName, value, BindableMode.Default);
          scope.Complete();
        }
      }
    }
    private PropertyExtensionContext _context;

    #endregion

  }
  [EntityDesignerExtendedProperty(
    EntityDesignerSelection.ConceptualModelComplexProperty |
    EntityDesignerSelection.ConceptualModelComplexTypeProperty )]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [PartCreationPolicy(CreationPolicy.Shared)]
  internal class BindableModeFactory : IEntityDesignerExtendedProperty {
    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      if (SchemaHelper.ShouldCreateProperty(element) == false) return null;
      return new BindableModeProperty(element, context);
    }
  }

  /// <summary>
  /// Lets the property grid convert BindableMode values to and from text through the shared
  /// enum-class converter.
  /// </summary>
  public class BindableModeTypeConverter : EnumClassTypeConverter<BindableMode> { }

}
