using System.ComponentModel;
using System.ComponentModel.Composition;
using IB = FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;

namespace FensaFen.VisualStudio.OM.Designer
{
  /// <summary>
  /// Class defines the concurrency strategy extended factories.
  /// </summary>
  [PartCreationPolicy(CreationPolicy.Shared)]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.Property)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  class ConcurrencyStrategyFactory : IEntityDesignerExtendedProperty
  {
    /// <summary>
    /// Factory method creating concurrency strategy extended properties.  
    /// </summary>
    /// <param name="element">The element for the property.</param>
    /// <param name="context">The context.</param>
    /// <returns>DevForce concurrency strategy extended property</returns>
    public object CreateProperty(XElement element, PropertyExtensionContext context)
    {
      // Registered for Property selections only, so the strategy appears on scalar properties, not
      // on entity types. Null hides it where the schema helper rejects the element.
      if (!SchemaHelper.ShouldCreateProperty(element)) return null;
      return new ConcurrencyStrategyProperty(element, context);
    }
  }
}
