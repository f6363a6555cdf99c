/*
 * Carries one named, typed query argument for data-contract serialization. Type has no DataMember
 * of its own and travels through TypeWrapper instead.
 */
using System;
using System.Runtime.Serialization;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  [DataContract]
  public class EntityQueryParameter {
    /// <summary>
    /// Type is taken from the value's runtime type, or is object when the value is null: 5 gives
    /// Int32, and null gives Object.
    /// </summary>
    public EntityQueryParameter(object value) {
      Name = string.Empty;
      Value = value;
      Type = (value == null) ? typeof(object) : value.GetType();
    }

    public EntityQueryParameter(string name, object value) {
      Name = name;
      Value = value;
      Type = (value == null) ? typeof(object) : value.GetType();
    }

    public EntityQueryParameter(string name, Type type) {
      Name = name;
      Type = type;
      Value = null;
    }

    [DataMember(Order = 1)]
    public string Name { get; private set; }

    public Type Type { get; private set; }

    /// <summary>
    /// With Order 0 the wrapper is read first, so Type is restored before Name and Value.
    /// </summary>
    [DataMember(Order = 0)]
    internal ITypeWrapper TypeWrapper {
      set { Type = value.Type; }
      get { return WrapperFns.CreateTypeWrapper(Type); }
    }

    [DataMember(Order = 1)]
    public object Value { get; private set; }

    public override bool Equals(object obj) {
      var eqp = obj as EntityQueryParameter;
      if (eqp == null) return false;
      return (eqp.Name.Equals(this.Name) &&
              eqp.Type.Equals(this.Type) &&
              object.Equals(eqp.Value, this.Value));
    }

    /// <summary>
    /// XORs the same three parts that Equals compares, so equal parameters share a hash. A null
    /// Value or Name adds 0.
    /// </summary>
    public override int GetHashCode() {
      return Type.GetHashCode() ^
             ((Value == null) ? 0 : Value.GetHashCode()) ^
             ((Name == null) ? 0 : Name.GetHashCode());
    }
  }
}
