/*
 * Exposes the model's code-generation template choice as a grid property, stored as an XML
 * attribute. The constructor replaces the element it is given with the entity container from
 * SchemaHelper, so the template is read from and written to the container. Reads fall back to
 * DevForceTemplate.Default, and writes run inside a designer change scope.
 */
using IB = FensaFen.EntityModel.Edm.Metadata;
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;
using System.ComponentModel;

namespace FensaFen.VisualStudio.OM.Designer
{
  /// <summary>
  /// Class defines the DevForce-specific DevForceTemplate extended property.
  /// </summary>
  class DevForceTemplateProperty {
    XElement _parent;
    PropertyExtensionContext _context;
    
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="context"></param>
    public DevForceTemplateProperty(XElement parent, PropertyExtensionContext context)
    {
      _context = context;
      _parent = parent;
      // The query properties swap to the container only for Schema elements, but this swap happens
      // for every element passed in.
      _parent = SchemaHelper.GetEntityContainer(parent);      
    }

    /// <summary>
    /// Gets or sets the client's DevForceTemplate property.
    /// </summary>
    [
      DisplayName("DevForce Template"),
      Description("DevForce Template to use for code generation"),
      Category("DevForce Code Generation"),
      TypeConverter(typeof(DevForceTemplateTypeConverter)),
      DefaultValue("Standard")
    ]
    public IB.DevForceTemplate Template{
      get
      {
        return _parent.GetAttributeAsEnumClass<IB.DevForceTemplate>(IB.IBConstants.DevForceTemplate.XAttributeName, IB.DevForceTemplate.Default);
      }
      set
      {
        using (EntityDesignerChangeScope change = _context.CreateChangeScope("DevForce Template"))
        {
          _parent.SetAttributeWithEnumClass<IB.DevForceTemplate>(IB.IBConstants.DevForceTemplate.XAttributeName, value, IB.DevForceTemplate.Default);          
          // Complete runs only after a successful write; an exception leaves the scope disposed
          // uncompleted.
          change.Complete();
        }
      }
    }
  }
}
