/*
 * Presents the client can-query setting of an entity type as a three-state grid property, stored
 * in an XML attribute on the element passed to the constructor. The getter yields
 * TriStateBoolean.Default when the attribute is missing. The setter writes the chosen value inside
 * a designer change scope so the edit is recorded as a single change.
 */
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;
using IB = FensaFen.EntityModel.Edm.Metadata;
using System.ComponentModel;

namespace FensaFen.VisualStudio.OM.Designer
{
  /// <summary>
  /// Class defines the DevForce-specific CanQuery extended properties.
  /// </summary>
  internal class ClientCanQueryProperty {
    XElement _parent;
    PropertyExtensionContext _context;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="context"></param>
    public ClientCanQueryProperty(XElement parent, PropertyExtensionContext context)
    {
      _context = context;
      _parent = parent;
    }

    /// <summary>
    /// Gets or sets the client's can query flag.
    /// </summary>
    [
       DisplayName("\tCan Query"),
       Description("Determines whether a client application can perform queries that return or involve this type."),
       Category("DevForce Code Generation"),
       TypeConverter(typeof(TriStateBooleanConverter)),
       DefaultValue("Default")
    ]
    public IB.TriStateBoolean CanQuery
    {
      get
      {
        return _parent.GetAttributeAsEnumClass<IB.TriStateBoolean>(IB.IBConstants.ClientCanQuery.XAttributeName, IB.TriStateBoolean.Default);
      }
      set
      {
        // The scope label is the DisplayName text, leading tab included.
        using (EntityDesignerChangeScope change = _context.CreateChangeScope("\tCan Query"))
        {
          _parent.SetAttributeWithEnumClass<IB.TriStateBoolean>(IB.IBConstants.ClientCanQuery.XAttributeName, value, IB.TriStateBoolean.Default);
          // Complete runs only after a successful write; an exception leaves the scope disposed
          // uncompleted.
          change.Complete();
        }
      }
    }
  }
}
