using System.ComponentModel.Composition;
using IB = FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;

namespace FensaFen.VisualStudio.OM.Designer
{
  /// <summary>
  /// Class defines the DevForce DevForceTemplate extended factories.  
  /// </summary>
  [PartCreationPolicy(CreationPolicy.Shared)]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.Model)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  class DevForceTemplateNameFactory : IEntityDesignerExtendedProperty
  {
    /// <summary>
    /// Factory method creating DevForceTemplate extended properties.  
    /// </summary>
    /// <param name="element">The element for the property.</param>
    /// <param name="context">The context.</param>
    /// <returns>The DevForceTemplate extended property</returns>
    public object CreateProperty(XElement element, PropertyExtensionContext context)
    {
      // Registered for the Model selection, so the template appears once for the model rather than
      // per entity. Null hides it where the schema helper rejects the element.
      if (!SchemaHelper.ShouldCreateProperty(element)) return null;
      return new DevForceTemplateProperty(element, context);    
    }
  }
}
