using System;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Mutable - use carefully.
  /// </summary>
  [DataContract]
  public class UniqueId : IComparable {

    /// <summary>
    /// Value must not be null: hashing, equality, ToString and CompareTo all call methods on it.
    /// </summary>
    public UniqueId(DataEntityProperty property, object value) {
      Property = property;
      Value = value;
    }

    /// <summary>
    /// Returns the DataEntityProperty associated with this UniqueId.
    /// </summary>
    public DataEntityProperty Property { get; private set; }
    
    [DataMember]
    internal DataEntityPropertySurrogate PropertySurrogate {
      // Property is carried through a surrogate because DataEntityProperty is not itself a data
      // member.
      get { return new DataEntityPropertySurrogate(Property); }
      set { Property = value.ToDataEntityProperty(); }
    }

    /// <summary>
    /// Gets/Sets the value associated with this property.
    /// </summary>
    [DataMember]
    public object Value { get; set; }

    /// <summary>
    /// Overridden. Returns a value that is equal for any two 'equal' UniqueId instances.
    /// </summary>
    /// <returns>
    /// A 32-bit signed integer hash code.
    /// </returns>
    public override int GetHashCode() {
      // Must be kept consistent with Equals. Because Value is mutable, changing it while the id is
      // in a hash set or used as a map key makes it unreachable.
      return Value.GetHashCode() ^ Property.Name.GetHashCode() ^ Property.EntityType.GetHashCode();
    }

    /// <summary>
    /// Overridden. Returns true if the other object is a UniqueId that has the same Property and Value.
    /// </summary>
    /// <param name="obj">The object to compare to this one.</param>
    /// <returns>
    /// true if the supplied object is a UniqueId with the same Property and Value.
    /// </returns>
    public override bool Equals(object obj) {
      if (this == obj) return true;
      var uid = obj as UniqueId;
      if (uid == null) return false;
      // Property is compared by name and entity type, not by reference, so ids from deserialized
      // properties still match.
      return uid.Value.Equals(this.Value) &&
             uid.Property.Name.Equals(this.Property.Name) &&
             uid.Property.EntityType.Equals(this.Property.EntityType);
    }

    /// <summary>
    /// Overridden. Outputs the 'EntityType.Property, Value' for this UniqueId.
    /// </summary>
    /// <returns>
    /// A String.
    /// </returns>
    public override string ToString() {
      return Property.EntityType + "." + Property.Name + ", " + Value.ToString();
    }

    /// <summary>
    /// Provides a comparison order. Primary sort is EntityType.FullName, secondary is Property.Name, ternary is Value.ToString.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public int CompareTo(object obj) {
      var uid = obj as UniqueId;
      // A non-UniqueId or null sorts after this instance.
      if (uid == null) return -1;
      int retVal = Property.EntityType.FullName.CompareTo( uid.Property.EntityType.FullName );
      if (retVal == 0) {
        retVal = Property.Name.CompareTo(uid.Property.Name);
        if (retVal == 0) {
          // Values are compared as text, so -101 sorts before -99 ("-1" < "-9").
          retVal = Value.ToString().CompareTo(uid.Value.ToString());
        }
      }
      return retVal;
    }

  }

}
