/*
 * Exposes a flags-valued AttributeType setting as a grid property, stored as an XML attribute on
 * the element held in _parent. Reads fall back to AttributeType.None when the attribute is absent.
 * Writes run inside a designer change scope so the edit is recorded as one change.
 * FlagsEnumConverter lets each flag be toggled on its own.
 */
using System.ComponentModel;
using Microsoft.Data.Entity.Design.Extensibility;
using IB = FensaFen.EntityModel.Edm.Metadata;
using System.Xml.Linq;

namespace FensaFen.VisualStudio.OM.Designer
{
  /// <summary>
  /// Class defines the DevForce AttributesToSuppressProperty extended property.
  /// </summary>
  class AttributesToSuppressProperty
  {
    XElement _parent;
    PropertyExtensionContext _context;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="context"></param>
    public AttributesToSuppressProperty(XElement parent, PropertyExtensionContext context)
    {
      _context = context;
      _parent = parent;
    }

    /// <summary>
    /// Gets or sets the AttributesToSuppressProperty property.
    /// </summary>
    [
      TypeConverter(typeof(FlagsEnumConverter)),
      DisplayName("Attributes to Suppress"),
      Description("Kind of attributes to generate"),
      Category("DevForce Code Generation"),
      DefaultValue(0)
    ]
    public IB.AttributeType AttributeType{
      get
      {
        return _parent.GetAttributeAsEnum<IB.AttributeType>(IB.IBConstants.AttributesToSuppress.XAttributeName, IB.AttributeType.None);
      }
      set
      {
        // The scope label matches the DisplayName, so the recorded change is named the way it
        // appears in the grid.
        using (EntityDesignerChangeScope change = _context.CreateChangeScope("Attributes to Suppress"))
        {
          _parent.SetAttribute<IB.AttributeType>(IB.IBConstants.AttributesToSuppress.XAttributeName, value, IB.AttributeType.None);          
          // Complete is reached only if SetAttribute returns normally, so a failed write leaves
          // the scope disposed without being completed.
          change.Complete();
        }
      }
    }
  }
}
