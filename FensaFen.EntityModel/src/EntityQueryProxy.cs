/*
 * Wraps an EntityQuery as a data contract that carries only its entity set name and parameter
 * list, with the element type taken from T. The non-generic base lets callers read these members
 * without knowing T. The constructor copies the set name and the parameter list reference from the
 * query it is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  [DataContract]
  public abstract class EntityQueryProxy {
    public abstract Type EntityType { get; }

    [DataMember]
    public abstract string EntitySetName { get; set; }

    [DataMember]
    public abstract List<EntityQueryParameter> Parameters { get; internal set; }
  }



  [DataContract]
  public class EntityQueryProxy<T> : EntityQueryProxy, IOrderedQueryable<T> {
    
    public EntityQueryProxy(EntityQuery entityQuery) {
      EntityQuery = entityQuery;
      this.EntitySetName = entityQuery.EntitySetName;
      // This assigns the same list reference, so later changes to the query's parameter list also
      // show through the proxy.
      this.Parameters = entityQuery.Parameters;
    }

    /// <summary>
    /// The source query is kept in memory but is not part of the data contract, because it has no
    /// DataMember attribute.
    /// </summary>
    private EntityQuery EntityQuery { get; set; }

    public override Type EntityType {
      get { return typeof(T); }
    }

    [DataMember]
    public override string EntitySetName { get; set; }
    [DataMember]
    public override List<EntityQueryParameter> Parameters { get; internal set; }

    IEnumerator<T> IEnumerable<T>.GetEnumerator() {
      throw new Exception("The method or operation is not implemented.");
    }

    IEnumerator IEnumerable.GetEnumerator() {
      throw new Exception("The method or operation is not implemented.");
    }

    IQueryProvider IQueryable.Provider {
      get { throw new Exception("The method or operation is not implemented."); }
    }

    Expression IQueryable.Expression {
      get { throw new Exception("The method or operation is not implemented."); }
    }

    Type IQueryable.ElementType {
      get { throw new Exception("The method or operation is not implemented."); }
    }

    public override bool Equals(object obj) {
      EntityQueryProxy<T> that = obj as EntityQueryProxy<T>;
      if (that == null) return false;
      return true;  // always true because any instance is only for type T
    }

    /// <summary>
    /// The hash uses typeof(T) alone, which matches Equals: any two EntityQueryProxy&lt;T&gt;
    /// instances with the same T count as equal, even when their set names differ.
    /// </summary>
    public override int GetHashCode() {
      return typeof(T).GetHashCode();
    }
  }


}
