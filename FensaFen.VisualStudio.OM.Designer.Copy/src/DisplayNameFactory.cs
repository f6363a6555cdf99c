namespace FensaFen.VisualStudio.OM.Designer {
  using System.ComponentModel.Composition;
  using System.Xml.Linq;
  using Microsoft.Data.Entity.Design.Extensibility;

  /// <summary>
  /// Self-registering factory that provides DisplayNameProperty
  /// whenever the EDMX Designer is viewing an Entity or Navigation 
  /// Property (the only valid items to show this context source).
  /// </summary>
  [PartCreationPolicy(CreationPolicy.Shared)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  [EntityDesignerExtendedPropertyAttribute(EntityDesignerSelection.ConceptualModelProperty | EntityDesignerSelection.ConceptualModelNavigationProperty)]
  internal class DisplayNameFactory : IEntityDesignerExtendedProperty {
    /// <summary>
    /// Called per selection; each call wraps the given element, so no state is shared between
    /// selections even though the factory itself is shared.
    /// </summary>
    public object CreateProperty(XElement element, PropertyExtensionContext context) {
      return new DisplayNameProperty(element, context);
    }
  }
}
