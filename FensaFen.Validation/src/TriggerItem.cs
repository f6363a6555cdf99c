using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// Describes the an entity member trigger event.
  /// </summary>
  [DebuggerDisplay("Trigger: {Type};{MemberName}")]
  [DataContract]        
  public class TriggerItem {

    private Type _type;
    private string _memberName;

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="type"></param>
    /// <param name="memberName"></param>
    public TriggerItem(Type type, string memberName) {
      this._type = type;
      this._memberName = memberName;
    }

    /// <summary>
    /// The member name and type together identify a trigger. They drive equality and hashing.
    /// </summary>
    public Type Type {
      get { return _type; }
    }

    /// <summary>
    /// Serialized through a type wrapper, because a Type cannot be a data contract member.
    /// Deserialization restores _type from it.
    /// </summary>
    [DataMember]                             
    internal ITypeWrapper TypeWrapper {
      get { return _type.CreateTypeWrapper(); }
      set { _type = value.Type; }
    }

    [DataMember]                             
    public string MemberName {
      get { return _memberName; }
      internal set { _memberName = value; }

    }

    public override bool Equals(object obj) {
      var item = obj as TriggerItem;
      if (item == null) return false;
      // Compares member names by ordinal string Equals. A null member name on either item throws.
      return item._memberName.Equals(this._memberName) && item._type == this._type;
    }

    public override int GetHashCode() {
      // The hash is consistent with Equals. A null member name or type throws.
      return _memberName.GetHashCode() ^ _type.GetHashCode();
    }

    /// <summary>
    /// Trigger Item equality support with respect to member name,
    /// and type.
    /// </summary>
    /// <returns></returns>
    public static bool operator ==(TriggerItem a, TriggerItem b) {
      // If both are null, or both are same instance, return true.
      if (System.Object.ReferenceEquals(a, b)) {
        return true;
      }

      // If one is null, but not both, return false.
      if (((object)a == null) || ((object)b == null)) {
        return false;
      }

      return a.Equals(b);
    }

    /// <summary>
    /// Trigger Item inequality support with respect to member name,
    /// and type.
    /// </summary>
    /// <returns></returns>
    public static bool operator !=(TriggerItem a, TriggerItem b) {
      return !(a == b);
    }
  }
}
