using System;
using System.Data.Entity.Core.Metadata.Edm;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Provides access to all of the FensaFen annotation attributes on a EnumMember
  /// as well as its child properties.
  /// </summary>
  public class EnumMemberWrapper : BaseMetadataWrapper {

    public EnumMemberWrapper(EnumTypeWrapper parent, EnumMember member)
      : base(parent, member) {
    }


    public EnumMember Value {
      get { return (EnumMember)WrappedItem; }
    }

    public String Name {
      get {
        return this.Value.Name;
      }
    }

    public String MemberValue {
      get {
        // A null underlying value gives an empty string rather than null.
        var value = this.Value.Value;
        if (value != null) {
          return value.ToString();
        } else {
          return String.Empty;
        }
      }
    }

  }
}
