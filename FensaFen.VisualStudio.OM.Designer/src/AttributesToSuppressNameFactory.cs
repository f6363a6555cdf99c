using System.ComponentModel.Composition;
using IB = FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;

namespace FensaFen.VisualStudio.OM.Designer
{
  /// <summary>
  /// Class defines the  AttributesToSuppressFactory extended factories.
  /// </summary>
  [PartCreationPolicy(CreationPolicy.Shared)]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.Navigation | EntityDesignerSelection.ComplexPropertyWithProperties | EntityDesignerSelection.Property)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  class AttributesToSuppressNameFactory : IEntityDesignerExtendedProperty
  {
    /// <summary>
    /// Factory method creating  AttributesToSuppress  extended properties.  
    /// </summary>
    /// <param name="element">The element for the property.</param>
    /// <param name="context">The context.</param>
    /// <returns> AttributesToSuppress extended property</returns>
    public object CreateProperty(XElement element, PropertyExtensionContext context)
    {
      // Registered for navigation, complex and scalar property selections at once, so the same
      // setting appears on all three. Null hides it where the schema helper rejects the element.
      if (!SchemaHelper.ShouldCreateProperty(element)) return null;
      return new AttributesToSuppressProperty(element, context);       
    }
  }
}
