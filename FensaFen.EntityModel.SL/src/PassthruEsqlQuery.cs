namespace FensaFen.EntityModel {
using System;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.EntityModel.Core;
using FensaFen.Linq;
using System.Text;

  /// <summary>
  /// Represents a query that allows Esql passthru and returns an instance of <see cref="GenericEntity"/> rather than the 
  /// corresponding <see cref="Entity"/> instances
  /// </summary>
  /// <remarks>When the query is executed, the query property will return an IQueryable instance of those structural records of the Esql query.</remarks>
  public class PassthruEsqlQuery : IUntypedEntityQuery, IEntityQuery, ICloneable {

    /// <summary>
    /// Creates a new instance of a <see cref="PassthruEsqlQuery"/>.
    /// </summary>
    /// <param name="returnType">The type of the queryable collection to be returned from this query; must inherit from <see cref="GenericEntity"/></param>
    public PassthruEsqlQuery(Type returnType)
      : this(returnType, null, (ParameterizedEsql) null) { }

    /// <summary>
    /// Creates a new instance of a <see cref="PassthruEsqlQuery"/>.
    /// </summary>
    /// <param name="returnType">The type of the queryable collection to be returned from this query; must inherit from <see cref="GenericEntity"/></param>
    /// <param name="esql">A string containing the Esql statement to be executed</param>
    public PassthruEsqlQuery(Type returnType, string esql)
      : this(returnType, null, new ParameterizedEsql(esql)) { }
    
    /// <summary>
    /// Creates a new instance of a <see cref="PassthruEsqlQuery"/>.
    /// </summary>
    /// <param name="returnType">The type of the queryable collection to be returned from this query (type must inherit from <see cref="GenericEntity"/>)</param>
    /// <param name="queryableType">For queries that return EntityWrappers you need to also specify the query subject type (some type inheriting from 'Entity').
    /// This arg is then used to establish the subject/entitymanager used for subsequent change tracking. This is similar to the way that an Esql query defines mutiple namespaces when dealing with cross space queries.</param>
    /// <param name="esql">A string containing the Esql statement to be executed</param>
    public PassthruEsqlQuery(Type returnType, Type queryableType, string esql)
      : this(returnType, queryableType, new ParameterizedEsql(esql)) { }

    /// <summary>
    /// Creates a new instance of a <see cref="PassthruEsqlQuery"/>.
    /// </summary>
    /// <param name="returnType">The type of the queryable collection to be returned from this query; must inherit from <see cref="GenericEntity"/></param>
    /// <param name="parameterizedEsql">A <see cref="ParameterizedEsql"/> object containing the ESQL statement and parameters to be executed</param>
    public PassthruEsqlQuery(Type returnType, ParameterizedEsql parameterizedEsql)
      : this(returnType, null, parameterizedEsql) { }

    /// <summary>
    /// Creates a new instance of a <see cref="PassthruEsqlQuery"/>.
    /// </summary>
    /// <param name="returnType">The type of the queryable collection to be returned from this query; must inherit from <see cref="GenericEntity"/></param>
    /// <param name="queryableType">For queries that return EntityWrappers you need to also specify the query subject type (some type inheriting from 'Entity').
    /// This arg is then used to establish the subject/entitymanager used for subsequent change tracking. This is similar to the way that an Esql query defines mutiple namespaces when dealing with cross space queries.</param>
    /// <param name="parameterizedEsql">A <see cref="ParameterizedEsql"/> object containing the ESQL statement and parameters to be executed</param>
    public PassthruEsqlQuery(Type returnType, Type queryableType, ParameterizedEsql parameterizedEsql) {
      // A return type that is not an Entity requires an Entity queryable type, which is then used
      // to find the entity manager for change tracking.
      if ((queryableType == null) && !TypeFns.IsCompatibleWith(returnType, typeof(Entity))) {
        throw new Exception("For a PassthruEsqlQuery you must specify a queryableType arg that inherits from 'Entity' whenever the returnType arg does not");
      }
      this.ElementType = returnType;
      if (queryableType != null) {
        if (!TypeFns.IsCompatibleWith(queryableType, typeof(Entity))) {
          throw new Exception("For a PassthruEsqlQuery the queryableType arg must inherit from 'Entity'");
        }
        this.QueryableType = queryableType;
      }
      this.ParameterizedEsql = parameterizedEsql;
    }

    public virtual object Clone() {
      // Clone gets its own copy of the parameter list, but Tag, QueryStrategy, CommandTimeout and
      // EntityManager are not copied onto the clone.
      ParameterizedEsql esql = new ParameterizedEsql(this.ParameterizedEsql);
      PassthruEsqlQuery query = new PassthruEsqlQuery(this.ElementType, this.QueryableType, esql);
      return query;
    }

    public Type QueryableType { get; internal set; }

    /// <summary>
    /// Gets the element type of the result set of this query.
    /// </summary>
    public Type ElementType { get; private set; }

    /// <summary>
    /// Gets and sets an unbound object that can be used to retain custom information regarding this query which will also
    /// get propagated to the associated QueryOperation.
    /// </summary>
    public object Tag { get; set; }


    /// <summary>
    /// Gets and sets the Esql statement that will be utilized to generate the records contained in the IQueryable ques for this query.
    /// </summary>
    public ParameterizedEsql ParameterizedEsql { get; set; }


    public override bool Equals(object pObject) {
      var passThruEsqlQuery = pObject as PassthruEsqlQuery;
      if (passThruEsqlQuery == null) {
        return false;
      }

      // Equality and hashing use only the Esql and its parameters, so queries with different
      // return types or strategies compare equal. A null ParameterizedEsql on either side throws
      // here.
      if (!(passThruEsqlQuery.ParameterizedEsql.Equals(this.ParameterizedEsql))) {
        return false;
      }

      return true;
    }

    public override int GetHashCode() {
      return ParameterizedEsql.GetHashCode();
    }

    /// <summary>
    /// Provides a text representation of this query.
    /// </summary>
    /// <returns>
    /// Text representation of this query.
    /// </returns>
    /// <remarks>
    /// This method is used (as opposed to using <c>GetType</c>) so that subclasses can be extended in a proper fashion (id est, they
    /// can override and include a call to the base class with their subclass-specific information).
    /// </remarks>
    public override String ToString() {
      var builder = new StringBuilder();
      builder.Append("PassthruEsqlQuery: [");
      builder.Append(ElementType.Name);
      builder.Append("] ");
      builder.Append(ParameterizedEsql);
      return builder.ToString();
    }


    /// <summary>
    /// Gets or sets the <see cref="FensaFen.EntityModel.QueryStrategy"/> instance that is to be associated with the result of this query. Setting this 
    /// value to null leaves the current QueryStrategy unchanged.
    /// </summary>
    /// <remarks>The <see cref="FensaFen.EntityModel.QueryStrategy"/> contains information that controls whether or not the query results will 
    /// be merged into an <see cref="EntityCache"/> as well as information regarding how or if
    /// results can be retrieved from or added to one or more external <see cref="QueryCache"/>s.
    /// Note: The default query strategy is <see cref="FensaFen.EntityModel.QueryStrategy.DataSourceOnly"/> </remarks>
    public QueryStrategy QueryStrategy {
      get { return _QueryStrategy; }
      // Null is ignored and the current strategy is kept. Any fetch strategy other than
      // DataSourceOnly is rejected, since a passthru query always goes to the data source.
      set {
        if (value == null) {
          return;
        }
        if (value.FetchStrategy != FetchStrategy.DataSourceOnly) {
          throw new FensaFenException("FetchStrategy for PassthruEsqlQuery must be DatasourceOnly");
        }
        _QueryStrategy = value;
      }
    }
    private QueryStrategy _QueryStrategy = QueryStrategy.DataSourceOnly;


    public EntityManager EntityManager { get; set; }

    /// <summary>
    /// Gets or sets the wait time before terminating an execution attempt and generating an error.
    /// </summary>
    public int CommandTimeout { get; set; }

    public IEntityFinder CreateFinder(EntityManager manager) {
      return new PassthruEsqlFinder(manager, this);
    }
  }

  [DataContract]
  public class PassthruEsqlQuerySurrogate : IEntityQuerySurrogate {
    private PassthruEsqlQuery _query;
    private Type _returnType;
    private Type _queryableType;
    private ParameterizedEsql _esql;
    private object _tag;
    private QueryStrategy _queryStrategy;
    private int _timeout;

    internal PassthruEsqlQuerySurrogate(PassthruEsqlQuery query) {
      this._query = query;
    }

    IEntityQuery IEntityQuerySurrogate.ToIEntityQuery() {
      // Once built or supplied, the same query instance is returned on every call.
      if (_query != null) return _query;
      // Every return type passes the deserialized queryable type back in.
      _query = new PassthruEsqlQuery(_returnType, _queryableType, _esql);
      _query.Tag = _tag;
      // Assigning through the property means a null strategy keeps the default DataSourceOnly.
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
      // CreateTypeWrapper is called on QueryableType, which is null when no queryable type was
      // given.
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

  internal class PassthruEsqlFinder : AbstractEntityFinder {

    public PassthruEsqlFinder(EntityManager manager, PassthruEsqlQuery query) {
      Initialize(manager, query);
    }

    public override IEntityQuerySurrogate ServerQuerySurrogate {
      // The server query is always this finder's own PassthruEsqlQuery, so the cast holds.
      get { return new PassthruEsqlQuerySurrogate((PassthruEsqlQuery)this.ServerQuery); }
    }

    public override IEntityQuery ServerQuery {
      get { return this.Query; }
    }


    public override void Execute() {
      EntityManager.ExecuteFetch(this);
    }

    public override void ExecuteFind(Guid queryGuid) {
      // Finds are never run against the local cache for a passthru query, and this always throws.
      throw new Exception("The method or operation is not implemented.");
    }

  }

}
