/*
 * Edits the client-query allow-projections flag, a three-state XML attribute, and keeps the
 * companion allow-includes attribute in step with it. When given a Schema element, the constructor
 * swaps in the entity container from SchemaHelper, so reads and writes land there instead. The
 * setter writes the flag and then adjusts the related attribute in the same designer change scope,
 * so both edits are committed together.
 */
using System;
using Microsoft.Data.Entity.Design.Extensibility;
using System.Xml.Linq;
using IB = FensaFen.EntityModel.Edm.Metadata;
using System.ComponentModel;

namespace FensaFen.VisualStudio.OM.Designer
{
  /// <summary>
  /// Class defines the AllowProjection extended property.
  /// </summary>
  class ClientQueryAllowProjectionProperty {
    XElement _parent;
    PropertyExtensionContext _context;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="context"></param>
    public ClientQueryAllowProjectionProperty(XElement parent, PropertyExtensionContext context)
    {
      _context = context;
      _parent = parent;
      // This matches any local name beginning with Schema; every other element, such as an entity
      // type, is used as given.
      if (_parent.Name.LocalName.StartsWith("Schema")) {
        _parent = SchemaHelper.GetEntityContainer(parent);
      };
    }

    /// <summary>
    /// Gets or sets the client's allow projections flag.
    /// </summary>
    [
       DisplayName("Allow projections on client query"),
       Description("Determines whether a client application can perform queries that return or involve this type."),
       Category("DevForce Code Generation"),
       TypeConverter(typeof(TriStateBooleanConverter)),
       DefaultValue("Default")
    ]
    public IB.TriStateBoolean AllowProjection
    {
      get
      {
        return _parent.GetAttributeAsEnumClass<IB.TriStateBoolean>(IB.IBConstants.ClientQueryAllowProjections.XAttributeName, IB.TriStateBoolean.Default);
      }
      set
      {
        using (EntityDesignerChangeScope change = _context.CreateChangeScope("Allow projections on client query"))
        {
          _parent.SetAttributeWithEnumClass<IB.TriStateBoolean>(IB.IBConstants.ClientQueryAllowProjections.XAttributeName, value, IB.TriStateBoolean.Default);
          // This runs after the own attribute is written and before Complete, so the paired update
          // joins the same change.
          UpdateRelated(value, IB.IBConstants.ClientQueryAllowIncludes.XAttributeName);
          change.Complete();
        }
      }
    }

    /// <summary>
    /// Setting Default always resets the related attribute to Default. Any other value fills the
    /// related attribute with value.Not() only while it is still Default. Example: choosing False
    /// with includes at Default stores False.Not() for includes. A later choice of True then leaves
    /// that explicit includes value untouched.
    /// </summary>
    void UpdateRelated(IB.TriStateBoolean value, XName relatedAttributeName) {
      if (value == IB.TriStateBoolean.Default) {
        _parent.SetAttributeWithEnumClass<IB.TriStateBoolean>(relatedAttributeName, value, IB.TriStateBoolean.Default);
        return;
      } else {
        var related = _parent.GetAttributeAsEnumClass<IB.TriStateBoolean>(relatedAttributeName, IB.TriStateBoolean.Default);
        if (related == IB.TriStateBoolean.Default) {
          _parent.SetAttributeWithEnumClass<IB.TriStateBoolean>(relatedAttributeName, value.Not(), IB.TriStateBoolean.Default);
        }
      }
    }

  }
}
