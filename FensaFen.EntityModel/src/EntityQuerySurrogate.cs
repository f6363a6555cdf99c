/*
 * Stands in for an EntityQuery during DataContract serialization, reading each member from the
 * wrapped query on the way out. On the way in the DataMember order matters. The queryable type
 * (Order 0) is stored first, then the expression (Order 1) builds a new typed query from it. The
 * Order 2 members are copied onto that query, so _query must exist before any of them arrive.
 */
using FensaFen.Core;
using FensaFen.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  [DataContract]
  public class EntityQuerySurrogate : IEntityQuerySurrogate {

    internal EntityQuerySurrogate(EntityQuery query) {
      _query = query;
    }

    IEntityQuery IEntityQuerySurrogate.ToIEntityQuery() {
      return _query;
    }

    private EntityQuery _query;

    [DataMember(Order = 0)]
    public ITypeWrapper QueryableTypeWrapper {
      get { return _query.QueryableType.CreateTypeWrapper(); }
      set { _queryableType = value.Type; }
    }

    private Type _queryableType;

    [DataMember(Order = 1)]
    public SerializedExpression SerializedExpression {
      get { return SerializedExpression.ToSerializedExpression(_query.Expression); }
      // Replaces _query with a query built from the deserialized expression and the type saved by
      // QueryableTypeWrapper.
      set { _query = CreateActualQuery(_queryableType, value.ToExpression()); }
    }

    private EntityQuery CreateActualQuery(Type queryableType, Expression expr) {
      Type elementType;

      // Should work in all cases because queryableType is of the original query.
      if (expr is MethodCallExpression) {
        var returnType = (expr as MethodCallExpression).Method.ReturnType;
        if (typeof(IQueryable).IsAssignableFrom(returnType)) {
          elementType = TypeFns.GetElementType((expr as MethodCallExpression).Method.ReturnType);
        } else {
          // not a query (no elementType) so it must be a result like:
          // q.Count(..)
          elementType = returnType;
        }
      } else {
        // otherwise, we assume result type is element type
        // example:  q.Select( x => Fn(x))
        elementType = _queryableType;
      }
      // Creates EntityQuery<elementType> by reflection, then restores the expression and queryable
      // type on it.
      var query = (EntityQuery)TypeFns.ConstructGenericInstance(typeof(EntityQuery<>), elementType);
      query.Expression = expr;
      query.QueryableType = _queryableType;
      return query;
    }

    [DataMember(Order = 2)]
    public string EntitySetName {
      get { return _query.EntitySetName; }
      set { _query.EntitySetName = value; }
    }
    [DataMember(Order = 2)]
    public bool IsExecuteQuery {
      get { return _query.IsExecuteQuery; }
      set { _query.IsExecuteQuery = value; }
    }

    [DataMember(Order = 2)]
    public object Tag {
      get { return _query.Tag; }
      set { _query.Tag = value; }
    }

    [DataMember(Order = 2)]
    public int CommandTimeout {
      get { return _query.CommandTimeout; }
      set { _query.CommandTimeout = value; }
    }

    [DataMember(Order = 2)]
    public QueryStrategy QueryStrategy {
      get { return _query.QueryStrategy; }
      set { _query.QueryStrategy = value; }
    }

    [DataMember(Order = 2)]
    public List<string> IncludePaths {
      get { return _query.IncludePaths.ToList(); }
      // The result of AddIncludePaths replaces _query, so this must run after SerializedExpression
      // has built it.
      set { _query = _query.AddIncludePaths(value.ToArray()); }
    }
  }
}
