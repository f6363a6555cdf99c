/*
 * Carries a PassthruEsqlQuery across a DataContract boundary. On the sending side each DataMember
 * getter reads through the wrapped query; on the receiving side the setters only store values in
 * fields, and ToIEntityQuery later rebuilds the query from them. The getters therefore need _query
 * set, either by the constructor or by a prior ToIEntityQuery call.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// A serializable surrogate for an <see cref="PassthruEsqlQuery" />.
  /// </summary>
  [DataContract]
  public class PassthruEsqlQuerySurrogate : IEntityQuerySurrogate {

    /// <summary>
    /// Set by the constructor when sending; after deserialization it stays null until
    /// ToIEntityQuery builds and caches it.
    /// </summary>
    private PassthruEsqlQuery _query;

    /// <summary>
    /// Filled only by the DataMember setters.
    /// </summary>
    private Type _returnType;
    private Type _queryableType;
    private ParameterizedEsql _esql;
    private object _tag;
    private QueryStrategy _queryStrategy;
    private int _timeout;

    internal PassthruEsqlQuerySurrogate(PassthruEsqlQuery query) {
      _query = query;
    }

    IEntityQuery IEntityQuerySurrogate.ToIEntityQuery() {
      if (_query != null) {
        return _query;
      }

      // The serialized queryable type is passed back in for every return type.
      _query = new PassthruEsqlQuery(_returnType, _queryableType, _esql);
      _query.Tag = _tag;
      // Null keeps the query's DataSourceOnly default; any other fetch strategy throws in the
      // setter.
      _query.QueryStrategy = _queryStrategy;
      _query.CommandTimeout = _timeout;
      return _query;
    }

    [DataMember(Order = 1)]
      public ITypeWrapper ReturnTypeWrapper {
      get { return _query.ElementType.CreateTypeWrapper(); }
      set { _returnType = value.Type; }
    }
    
    [DataMember(Order = 1)]
      public ITypeWrapper QueryableTypeWrapper {
      get { return _query.QueryableType.CreateTypeWrapper(); }
      set { _queryableType = value.Type; }
    }

    [DataMember(Order = 1)]
    public ParameterizedEsql ParameterizedEsql { 
      get { return _query.ParameterizedEsql; }
      set { _esql = value; } 
    }

    [DataMember(Order = 1)]
    public object Tag { 
      get { return _query.Tag; }
      set { _tag = value; } 
    }

    [DataMember(Order = 1)]
    public QueryStrategy QueryStrategy { 
      get { return _query.QueryStrategy; }
      set { _queryStrategy = value; } 
    }

    [DataMember(Order = 1)]
    public int CommandTimeout { 
      get { return _query.CommandTimeout; }
      set { _timeout = value; } 
    }
  }
}
