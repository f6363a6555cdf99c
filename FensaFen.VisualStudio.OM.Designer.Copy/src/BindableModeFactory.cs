namespace FensaFen.VisualStudio.OM.Designer {
  using System.ComponentModel.Composition;
  using System.Xml.Linq;
  using Microsoft.Data.Entity.Design.Extensibility;

  /// <summary>
  /// Self-registering factory that provides BindableModeProperty
  /// whenever the EDMX Designer is viewing an Entity or Navigation 
  /// Property (the only valid items to show this context source).
  /// </summary>
  [PartCreationPolicy(CreationPolicy.Shared)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [EntityDesignerExtendedPropertyAttribute(EntityDesignerSelection.ConceptualModelProperty | EntityDesignerSelection.ConceptualModelNavigationProperty)]
  internal class BindableModeFactory : IEntityDesignerExtendedProperty {
    /// <summary>
    /// Returns a fresh wrapper for the selected element on every call.
    /// </summary>
    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new BindableModeProperty(element, context);
    }
  }
}
