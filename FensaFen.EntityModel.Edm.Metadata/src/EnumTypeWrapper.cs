/*
 * Wraps an enum type and builds its member wrappers on first read, then keeps them.
 * ExternalTypeName reads a code-generation attribute from the raw CSDL enum element, which the
 * root Edmx wrapper's MappingService finds by name. Accessibility comes from MetadataHelper.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Collections.ObjectModel;
using System.Xml.Linq;

namespace FensaFen.EntityModel.Edm.Metadata {

  public class EnumTypeWrapper : BaseMetadataWrapper {

    private static XName XExternalTypeName = XName.Get("ExternalTypeName", "http://schemas.microsoft.com/ado/2006/04/codegeneration");
    private static XName XTypeAccess = XName.Get("TypeAccess", "http://schemas.microsoft.com/ado/2006/04/codegeneration");

    private ReadOnlyCollection<EnumMemberWrapper> _members;

    public EnumTypeWrapper(CsdlWrapper parent, EnumType entityType)
      : base(parent, entityType) {
    }

    public String Name {
      get { return ((EnumType)WrappedItem).Name; }
    }

    /// <summary>
    /// Returns an empty string when the CSDL element lacks the attribute.
    /// </summary>
    public String ExternalTypeName {
      get { 
        // Edmx walks the Parent chain to the EdmxWrapper; the lookup uses the unqualified enum
        // name.
        var csdlEnumType = this.Edmx.MappingService.GetCsdlEnumType(this.Name);
        var codeGenAttr = csdlEnumType.Attribute(XExternalTypeName);
        if (codeGenAttr != null) {
          return codeGenAttr.Value;
        } else {
          return String.Empty;        
        }
      }
    }

    public AccessType Accessibility {
      get {
        return MetadataHelper.GetTypeAccess(this.Value);
      }
    }

    public EnumType Value {
      get {
        return (EnumType)WrappedItem;
      }
    }

    /// <summary>
    /// Each member wrapper takes this wrapper as its parent, and the list is built only once.
    /// </summary>
    public IEnumerable<EnumMemberWrapper> Members {
      get {
        if (_members == null) {
          _members = Value.Members.Select(m => new EnumMemberWrapper(this, m)).ToList().AsReadOnly();
        }
        return _members;
      }
    }

  }
}
