/*
 * Supplies the entity designer with a CanSave property object for a selected entity type. It does
 * this through a shared exported part, and only for elements that
 * SchemaHelper.ShouldCreateProperty accepts.
 */
using System.ComponentModel.Composition;
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;
using System.ComponentModel;

namespace FensaFen.VisualStudio.OM.Designer
{
  /// <summary>
  /// Class defines the CanSave extended factories.
  /// </summary>
  [PartCreationPolicy(CreationPolicy.Shared)]
  [EntityDesignerExtendedProperty(EntityDesignerSelection.EntityType)]
  [Export(typeof(IEntityDesignerExtendedProperty))]
  class CanSaveFactory : IEntityDesignerExtendedProperty
  {
    public object CreateProperty(XElement element, PropertyExtensionContext context)
    {
      // For a rejected element, null is returned and no property object is built.
      if (!SchemaHelper.ShouldCreateProperty(element)) return null;
      return new ClientCanSaveProperty(element, context);
    }
  }
}
