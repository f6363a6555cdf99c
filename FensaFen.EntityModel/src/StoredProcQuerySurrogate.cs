/*
 * Serializes a StoredProcQuery by reading and writing its properties on a wrapped instance. The
 * other setters write into that instance, so ReturnTypeWrapper has Order 0. That makes it read
 * first, and it creates the query the later members fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Linq;

namespace FensaFen.EntityModel {

  /// <summary>
  /// DataContract surrogate for passing a StoredProcQuery to a service.
  /// </summary>
  [DataContract]
  public class StoredProcQuerySurrogate : IEntityQuerySurrogate {

    private StoredProcQuery _query;
    internal StoredProcQuerySurrogate(StoredProcQuery query) {
      _query = query;
    }

    /// <summary>
    /// Returns the wrapped query object itself, not a copy.
    /// </summary>
    IEntityQuery IEntityQuerySurrogate.ToIEntityQuery() {
      return _query;
    }

    [DataMember(Order = 0)]
    public ITypeWrapper ReturnTypeWrapper {
      get { return _query.ElementType.CreateTypeWrapper(); }
      // Replaces any previous wrapped query with a new StoredProcQuery built from the wrapped
      // Type.
      set { _query = new StoredProcQuery(value.Type); }
    }

    [DataMember(Order = 1)]
    public string ProcedureName {
      get { return _query.ProcedureName; }
      set { _query.ProcedureName = value; }
    }

    [DataMember(Order = 1)]
    public string DataSourceKeyName {
      get { return _query.DataSourceKeyName; }
      set { _query.DataSourceKeyName = value; }
    }

    [DataMember(Order = 1)]
    public List<QueryParameter> Parameters {
      // ToList returns a copy, so edits to the returned list do not reach the query.
      get { return _query.Parameters.ToList(); }
      // Incoming parameters are appended to the query's existing list instead of replacing it.
      set { value.ForEach(p => _query.Parameters.Add(p)); }
    }

    [DataMember(Order = 1)]
    public object Tag {
      get { return _query.Tag; }
      set { _query.Tag = value; }
    }

    [DataMember(Order = 1)]
    public QueryStrategy QueryStrategy {
      get { return _query.QueryStrategy; }
      // StoredProcQuery's setter ignores null and throws unless FetchStrategy is DataSourceOnly.
      set { _query.QueryStrategy = value; }
    }

    [DataMember(Order = 1)]
    public int CommandTimeout {
      get { return _query.CommandTimeout; }
      set { _query.CommandTimeout = value; }
    }
  }

}
