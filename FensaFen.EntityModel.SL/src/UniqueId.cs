using System;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The UniqueId class is one part of the scheme that FensaFens uses to "uniquely"
  /// identify an EntityProperty and its matching value within a given EntityManager instance.
  /// </summary>
  /// <remarks>
  /// To be considered "unique", UniqueIds must have unique Values across all
  /// DataEntityProperties where IsKey == true.
  /// This does not necessarily mean that they must be "GUIDs", but this is what
  /// it generally means in practice. In many cases to satisfy this criteria it is only
  /// necessary to generate a unique value w/in the properties entityType.  In some cases
  /// (very rare at this time) it is necessary to generate truely unique values across both
    /// a property and its derived properties.
  /// </remarks>
  [DataContract()]
  public class UniqueId : IComparable {
    /// <summary>
    /// Constructs a UniqueId matching the specified (implicitly unique) property and value.
    /// </summary>
    /// <param name="property">The property who's value is unique w/in some scope</param>
    /// <param name="value">The value that is unique w/in property scope.</param>
    public UniqueId(DataEntityProperty property, Object value) {
      Property = property;
      Value = value;
    }

    /// <summary>
    /// Returns the (implicitly unique) property associated with this uniqueId
    /// </summary>
    public DataEntityProperty Property { get; private set; }

    [DataMember]
    internal DataEntityPropertySurrogate PropertySurrogate {
      get { return new DataEntityPropertySurrogate(Property); }
      // On deserialization the property is rebuilt from its surrogate, so Property is not the same
      // instance that was sent.
      set { Property = value.ToDataEntityProperty(); }
    }

    /// <summary>
    /// Return the value associated with this UniqueId
    /// </summary>
    [DataMember]
    public Object Value { get; set; }

    /// <summary>
    /// Determines whether the specified Object is equal to the current Object.
    /// </summary>
    /// <param name="obj">The Object to compare with the current Object.</param>
    /// <returns>True of the objects are equal else false</returns>
    public override Boolean Equals(Object obj) {
      if ((object)this == (object)obj) return true;
      var uniqueId = obj as UniqueId;
      if (uniqueId == null) return false;
      // Properties match by name and entity type rather than by reference, which works across
      // deserialized property instances; a null Value throws.
      return uniqueId.Value.Equals(Value)
             && uniqueId.Property.Name.Equals(Property.Name)
             && uniqueId.Property.EntityType.Equals(Property.EntityType);
    }

    /// <summary>
    /// Returns the HashCode (for hashing operations to work correctly)
    /// </summary>
    /// <returns>The HashCode</returns>
    public override int GetHashCode() {
      return Value.GetHashCode() ^ Property.Name.GetHashCode() ^ Property.EntityType.GetHashCode();
    }

    /// <summary>
    /// Implements the .ToString() method
    /// </summary>
    /// <returns>The string represenation of this object</returns>
    public override String ToString() {
      // A null Value throws here as well.
      return Property.EntityType + "." + Property.Name + ", " + Value.ToString();
    }

    /// <summary>
    /// Provides rational ordering for Sets and other 'ordered' collections
    /// </summary>
    public int CompareTo(object obj) {
      UniqueId u = obj as UniqueId;
      // Non-UniqueId and null arguments sort before this one.
      if (u == null) { return -1; }

      int result = Property.EntityType.FullName.CompareTo(u.Property.EntityType.FullName);
      if (result == 0) {
        result = Property.Name.CompareTo(u.Property.Name);
        if (result == 0) {
          // Values are compared as strings, so numeric ids sort lexically, e.g. "-101" sorts
          // before "-99".
          result = Value.ToString().CompareTo(u.Value.ToString());
        }
      }
      return result;
    }
  }
}
