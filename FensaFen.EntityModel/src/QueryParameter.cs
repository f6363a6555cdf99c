using System;
using System.Runtime.Serialization;
using FensaFen.Core;
namespace FensaFen.EntityModel {
  /// <summary>
  /// For use with parameterized LINQ queries: <see cref="Linq.EntityQueryExtensions.WithParameters"/>.
  /// A single name value pair which can be used in a where clause to form a parameterized query.
  /// For defining multiple parameters <see cref="Parameters"/>.
  /// </summary>
  [DataContract]
  public class QueryParameter {

    public QueryParameter(string name, object val) {
      Name = name;
      Value = val;
    }

    public QueryParameter(string name, Type parameterType, object val) {
      Name = name;
      ParameterType = parameterType;
      Value = val;
    }

    public QueryParameter(string name, Type parameterType) {
      Name = name;
      ParameterType = parameterType;
    }

    [DataMember]
    public string Name { get; internal set; }

    private Type _parameterType;
    [DataMember]
    public object Value {
      get { return _value; }
      // DBNull is stored as null, so Value never holds DBNull and database values can be passed
      // straight in.
      set {
        if (value == System.DBNull.Value) {
          _value = null;
        } else {
          _value = value;
        }
      }
    }

    /// <summary>
    /// A non-null Value's runtime type wins over the declared type. For example, declared object
    /// with Value 5 reports Int32.
    /// </summary>
    public Type ParameterType {
      get { return (Value == null) ? _parameterType : Value.GetType(); }
      set { _parameterType = value; }
    }

    /// <summary>
    /// ParameterType is not a DataMember; the type is serialized through this wrapper, and setting
    /// it restores ParameterType.
    /// </summary>
    [DataMember]
    internal ITypeWrapper ParameterTypeWrapper {
      get { return WrapperFns.CreateTypeWrapper(this.ParameterType); }
      set { this.ParameterType = value.Type; }
    }

    private object _value;

  }
}
