/*
 * Defines data-contract types that carry a query's entity set name and parameter list in
 * serializable form. The abstract EntityQueryProxy exposes the entity type, set name and
 * parameters. The generic subclass fills these from an EntityQuery in its constructor, reports T
 * as the entity type and also implements IOrderedQueryable<T>. QueryParameter pairs a name with
 * either a value or a declared type, and sends that type through a type wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Untyped serializable query proxy to send to the server
  /// </summary>
  [DataContract]
  public abstract class EntityQueryProxy {
    public abstract Type EntityType { get; }
    [DataMember]
    public abstract string EntitySetName { get; set; }
    [DataMember]
    public abstract List<EntityQueryParameter> Parameters { get; internal set; }
  }

  /// <summary>
  /// Typed serializable query proxy to send to the server
  /// </summary>
  [DataContract]
  public class EntityQueryProxy<T> : EntityQueryProxy, IOrderedQueryable<T> {

    public EntityQueryProxy(EntityQuery entityQuery) {
      // The source query is kept only in a property without DataMember, so it is not serialized;
      // the set name and parameters are copied into the serialized members instead.
      this.EntityQuery = entityQuery;
      this.EntitySetName = entityQuery.EntitySetName;
      this.Parameters = entityQuery.Parameters;
    }

    private EntityQuery EntityQuery { get; set; } 
    public override Type EntityType { get { return typeof(T); } }
    [DataMember]
    public override string EntitySetName { get; set; }
    [DataMember]
    public override List<EntityQueryParameter> Parameters { get; internal set; }
    IEnumerator<T> IEnumerable<T>.GetEnumerator() { throw new Exception("The method or operation is not implemented."); }
    IEnumerator IEnumerable.GetEnumerator() { throw new Exception("The method or operation is not implemented."); }
    IQueryProvider IQueryable.Provider { get { throw new Exception("The method or operation is not implemented."); } }
    System.Linq.Expressions.Expression IQueryable.Expression { get { throw new Exception("The method or operation is not implemented."); } }
    Type IQueryable.ElementType { get { throw new Exception("The method or operation is not implemented."); } }

    /// <summary>
    /// Equality depends only on the type argument: any two EntityQueryProxy&lt;T&gt; with the same
    /// T compare equal, whatever their set name or parameters.
    /// </summary>
    public override bool Equals(object obj) {
      var other = obj as EntityQueryProxy<T>;
      return other != null;
    }
    /// <summary>
    /// Hashing typeof(T) alone matches Equals, so proxies that compare equal also hash equal.
    /// </summary>
    public override int GetHashCode() { 
      return typeof(T).GetHashCode();
    }
  }

  [DataContract]
  public class QueryParameter {
    private Type _parameterType;
    public QueryParameter(string name, object val) {
      this.Name = name;
      this.Value = val;
    }
    public QueryParameter(string name, Type parameterType) {
      this.Name = name;
      this.ParameterType = parameterType;
    }
    [DataMember]
    public string Name { get; internal set; }
    [DataMember]
    public object Value { get; set; }
    /// <summary>
    /// A non-null Value wins over the stored type: with Value = 5 this returns Int32 even if
    /// another type was set; the stored type is used only while Value is null.
    /// </summary>
    public Type ParameterType {
      get {
        if (Value == null) {
          return _parameterType;
        } else {
          return Value.GetType();
        }
      }
      set {
        _parameterType = value;
      }
    }
    [DataMember]
    internal ITypeWrapper ParameterTypeWrapper { 
      get { 
        return ParameterType.CreateTypeWrapper();
      } 
      set { 
        this.ParameterType = value.Type;
      } 
    }
  }
}
