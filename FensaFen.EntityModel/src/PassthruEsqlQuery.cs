using System;
using System.Text;
using FensaFen.Core;
using FensaFen.Linq;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// An <see cref="IEntityQuery" /> represented as a ESQL Text command. 
  /// </summary>
  public class PassthruEsqlQuery : IUntypedEntityQuery, IEntityQuery, ICloneable
  {

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="returnType">A <see cref="IEntity" />-derived type that is used as the entity 
    /// type for the query results.</param>
    public PassthruEsqlQuery(Type returnType)
      : this(returnType, null, (ParameterizedEsql)null) {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="returnType">A <see cref="IEntity" />-derived type that is used as the entity 
    /// type for the query results.</param>
    /// <param name="esql">The ESQL that is to be executed against the underlying data store.</param>
    public PassthruEsqlQuery(Type returnType, string esql)
      : this(returnType, null, new ParameterizedEsql(esql)) {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="returnType">A <see cref="IEntity" />-derived type that is used as the entity 
    /// type for the query results.</param>
    /// <param name="queryableType">If <paramref name="returnType"/> is a custom entity type, then 
    /// this argument must identify the <see cref="Entity"/>-derived base type used for queries.</param>
    /// <param name="esql">The ESQL that is to be executed against the underlying data store.</param>
    public PassthruEsqlQuery(Type returnType, Type queryableType, string esql)
      : this(returnType, queryableType, new ParameterizedEsql(esql)) {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="returnType">A <see cref="IEntity" />-derived type that is used as the entity 
    /// type for the query results.</param>
    /// <param name="parameterizedEsql">The <see cref="ParameterizedEsql" /> object 
    /// that is to be executed against the underlying data store.</param>
    public PassthruEsqlQuery(Type returnType, ParameterizedEsql parameterizedEsql)
      : this(returnType, null, parameterizedEsql) { }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="returnType">A <see cref="IEntity" />-derived type that is used as the entity 
    /// type for the query results.</param>
    /// <param name="queryableType">If <paramref name="returnType"/> is a custom entity type, then 
    /// this argument must identify the <see cref="Entity"/>-derived base type used for queries.</param>
    /// <param name="parameterizedEsql">The <see cref="ParameterizedEsql" /> object 
    /// that is to be executed against the underlying data store.</param>
    public PassthruEsqlQuery(Type returnType, Type queryableType, ParameterizedEsql parameterizedEsql)
    {
      // A queryableType is required only when returnType is not an IEntity. For example, a
      // projection type needs an entity base type to query against.
      if (queryableType == null && (!returnType.IsCompatibleWith(typeof(IEntity))))
      {
        throw new Exception("For a PassthruEsqlQuery you must specify a queryableType arg that inherits from 'Entity' whenever the returnType arg does not");
      }
      this.ElementType = returnType;
      if (queryableType != null && !queryableType.IsCompatibleWith(typeof(IEntity)))
      {
        throw new Exception("For a PassthruEsqlQuery the queryableType arg must inherit from 'Entity'");
      }
      this.QueryableType = queryableType;
      this.ParameterizedEsql = parameterizedEsql;
    }

    /// <summary>
    /// The default fetch strategy is data-source-only, the only one the setter accepts.
    /// </summary>
    private QueryStrategy _queryStrategy = QueryStrategy.DataSourceOnly;

    /// <summary>
    /// Compares the <see cref="ParameterizedEsql" /> of this object against that of
    /// another instance and returns true if they are equal; otherwise, false is returned.
    /// </summary>
    /// <param name="pObject">The p object.</param>
    /// <returns></returns>
    public override bool Equals(Object pObject)
    {
      var that = pObject as PassthruEsqlQuery;
      if (that == null) {
        return false;
      }
      // Equality looks only at the ESQL and its parameters. Element type, queryable type, tag and
      // strategy are ignored, and a null ParameterizedEsql on the other query throws.
      if (!that.ParameterizedEsql.Equals(this.ParameterizedEsql)) {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Returns the hash code for this object.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
      return ParameterizedEsql.GetHashCode();
    }

    /// <summary>
    /// Returns a description of this object.
    /// </summary>
    /// <returns></returns>
    public override string ToString() {
      var sb = new StringBuilder();
      sb.Append("PassthruEsqlQuery: [");
      sb.Append(this.ElementType.Name);
      sb.Append("] ");
      sb.Append(ParameterizedEsql);
      return sb.ToString();
    }

    /// <summary>
    /// Creates a clone of this instance.
    /// </summary>
    /// <returns></returns>
    public virtual object Clone()
    {
      // The ESQL wrapper and its parameter list are copied so the clone does not share the list.
      // Tag, strategy, timeout and manager are not carried over.
      var paramEsql = new ParameterizedEsql(this.ParameterizedEsql);
      PassthruEsqlQuery that;
      that = new PassthruEsqlQuery(this.ElementType, this.QueryableType, paramEsql);
      return that;
    }

    /// <summary>
    /// Gets the type of entity that this query will retrieve.
    /// </summary>
    /// <value>The type of the entity.</value>
    public Type QueryableType { get; internal set; }
    
    /// <summary>
    /// Gets the entity type.
    /// </summary>
    /// <value>The type of the entity.</value>
    public Type ElementType { get; private set; }

    /// <summary>
    /// Gets or sets a User-defined property for tagging the 
    /// query object
    /// </summary>
    public object Tag { get; set; }

    /// <summary>
    /// Gets or sets the Esql and its associated parameters.
    /// </summary>
    /// <value>The parameterized esql.</value>
    public ParameterizedEsql ParameterizedEsql { get; set; }

    /// <summary>
    /// Specifies whether to perform the query only on the local cache, the datasource, or both.
    /// Only <see cref="FetchStrategy.DataSourceOnly" /> is accepted.
    /// </summary>
    public QueryStrategy QueryStrategy {
      get {
        return _queryStrategy;
      }
      set
      {
        // A null assignment is ignored and keeps the current strategy.
        if (value == null)
        {
          return;
        }

        // Any other fetch strategy is rejected, because passthrough ESQL cannot run against the
        // local cache.
        if (value.FetchStrategy != FetchStrategy.DataSourceOnly)
        {
          throw new FensaFenException("FetchStrategy for PassthruEsqlQuery must be DatasourceOnly");
        }
        _queryStrategy = value;
      }
    }

    /// <summary>
    /// The <see cref="EntityManager"/> which provides the cache, Id provider and any query policies.
    /// </summary>
    public EntityManager EntityManager { get; set; }

    /// <summary>
    /// Gets the timeout (in seconds) for queries executed by PassthruEsqlQueries
    /// </summary>
    public int CommandTimeout { get; set; }

    /// <summary>
    /// Returns the <see cref="IEntityFinder" /> used to find the entities identified by this query.
    /// </summary>
    /// <returns></returns>
    public IEntityFinder CreateFinder(EntityManager manager) {
      return new PassthruEsqlFinder(manager, this);
    }
  }
}
