using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;
using FensaFen.Linq;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// This class allows an EntityQuery to be exposed publically in a DataServiceClass without having to expose
  /// the EF Entities that are part of the query itself. In addition to being loadable in the role of a SOAP proxy 
  /// class this class is also recognizable as the target of a Silverlight 2 DataMember so that any classes
  /// that do contain query members when reflected upon in Silverlight will get correct code gened.
  /// </summary>
  [DataContract]
  public class EntityQuerySurrogate : IEntityQuerySurrogate {

    EntityQuery _query;
    /// <summary>
    /// Wraps the live query; the property setters below change that same query instance.
    /// </summary>
    internal EntityQuerySurrogate(EntityQuery query) {
      _query = query;
    }

    IEntityQuery IEntityQuerySurrogate.ToIEntityQuery() {
      return _query;
    }

    /// <summary>
    /// Returns an ITypeWrapper for the type of the query.
    /// </summary>
    [DataMember(Order = 0)]
    public ITypeWrapper EntityTypeWrapper {
      get { return _query.QueryableType.CreateTypeWrapper(); }
      // On deserialization, Order = 0 makes this run first so that later members have a query to
      // write into; the query is replaced by a fresh EntityQuery<T> of the carried type.
      set { _query = (EntityQuery)typeof(EntityQuery<>).ConstructGenericInstance(value.Type); }
    }

    /// <summary>
    /// Returns a SerializedExpression for the Linq Expression property of the EntityQuery.
    /// </summary>
    [DataMember(Order = 1)]
    public SerializedExpression SerializedExpression {
      get { return SerializedExpression.ToSerializedExpression(_query.Expression); }
      // Needs _query set, which the Order = 0 member guarantees during deserialization.
      set { _query.Expression = value.ToExpression(); }
    }

    /// <summary>
    /// Returns the EntitySetName property of the EntityQuery.
    /// </summary>
    [DataMember(Order = 1)]
    public String EntitySetName { get { return _query.EntitySetName; } set { _query.EntitySetName = value; } }

    /// <summary>
    /// Returns the IsExecuteQuery property of the EntityQuery.
    /// </summary>
    [DataMember(Order = 1)]
    public Boolean IsExecuteQuery { get { return _query.IsExecuteQuery; } set { _query.IsExecuteQuery = value; } }

    
    /// <summary>
    /// Returns the Tag property of the EntityQuery.
    /// </summary>
    [DataMember(Order = 1)]
    public Object Tag { get { return _query.Tag; } set { _query.Tag = value; } }
    
    /// <summary>
    /// Returns the CommandTimeout property of the EntityQuery.
    /// </summary>
    [DataMember(Order = 1)]
    public Int32 CommandTimeout { get { return _query.CommandTimeout; } set { _query.CommandTimeout = value; } }

    /// <summary>
    /// Returns the QueryStrategy property of the EntityQuery.
    /// </summary>
    [DataMember(Order = 1)]
    public QueryStrategy QueryStrategy { get { return _query.QueryStrategy; } set { _query.QueryStrategy = value; } }

    /// <summary>
    /// Returns the IncludePaths of the EntityQuery.
    /// </summary>
    [DataMember(Order = 1)]
    public List<String> IncludePaths {
      get { return _query.IncludePaths.ToList(); }
      // Reassigns _query to the result of AddIncludePaths, so the paths are added to the query
      // rather than replacing any already there.
      set { _query = _query.AddIncludePaths(value.ToArray()); }
    }
  }

}
