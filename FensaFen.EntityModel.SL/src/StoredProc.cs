using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Text;
using FensaFen.Core;
using FensaFen.EntityModel;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Defines query that will invoke a stored procedure
  /// </summary>
  public class StoredProcQuery : IUntypedEntityQuery {

    /// <summary>
    /// Constructor
    /// </summary>
    public StoredProcQuery(Type returnType) : this(returnType, string.Empty, null) { }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="returnType">The data type returned for each row of the stored procedure results</param>
    /// <param name="procedureName">The stored procedure name.</param>
    public StoredProcQuery(Type returnType, string procedureName)
      : this(returnType, procedureName, null) {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="returnType">The data type retruned for each row of the stored procedure results.</param>
    /// <param name="procedureName">The stored procedure name.</param>
    /// <param name="inParameters">The in parameters required by the stored procedure.</param>
    public StoredProcQuery(Type returnType, string procedureName, params QueryParameter[] inParameters)
      : this((EntityManager)null, returnType, procedureName, inParameters) {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="manager">The entity manager to associate with this query.</param>
    /// <param name="returnType">The data type retruned for each row of the stored procedure results.</param>
    /// <param name="procedureName">The stored procedure name</param>
    /// <param name="inParameters">The in parameters required by the stored procedure.</param>
    public StoredProcQuery(EntityManager manager, Type returnType, string procedureName, params QueryParameter[] inParameters) {
      // ElementType is assigned before validation, so a rejected type still throws rather than
      // leaving a half-built query in use.
      ElementType = returnType;

      // Only void, a predefined type (nullable wrappers are unwrapped first) or an
      // IStructuralObject may be returned per row; anything else throws here.
      if ((returnType != typeof(void)) &&
        !returnType.GetNonNullableType().IsPredefinedType() &&
        !returnType.IsCompatibleWith(typeof(IStructuralObject))) {
        throw new Exception("For a StoredProcQuery you must specify a ReturnType that is either a primitive type or that inherits from 'IStructuralObject'");
      }

      ProcedureName = procedureName;
      // A fresh list is always created, so Parameters is never null after construction; a null
      // params array yields an empty list.
      _parameters = new List<QueryParameter>();
      if (inParameters != null) _parameters.AddRange(inParameters);

      // A null manager leaves EntityManager unset rather than overwriting it.
      if (manager != null) EntityManager = manager;
    }

    /// <summary>
    /// Name of stored procedure to invoke
    /// </summary>
    public string ProcedureName { get; set; }

    /// <summary>
    /// This StoredProc is a DataSourceQuery, and may be configured by setting this
    /// name to the name of a specific DataSource (typically in the "app.config" file that is bound to this stored procedure
    /// </summary>
    public string DataSourceKeyName { get; set; }

    private List<QueryParameter> _parameters;

    /// <summary>
    /// Query params of stored proc
    /// </summary>
    public List<QueryParameter> Parameters {
      get { return _parameters; }
      set {
        // The setter accepts null, after which Clone, Equals and GetHashCode would throw on
        // Parameters.
        _parameters = value;
      }
    }

    /// <summary>
    /// User defined reference.
    /// </summary>
    public object Tag { get; set; }

    /// <summary>
    /// Clone query
    /// </summary>
    /// <returns>A new instance of a StoredProc query</returns>
    public virtual object Clone() {
      // The clone copies each parameter into a new QueryParameter, so changing a clone's parameter
      // list or values does not touch this query.
      var clone = new StoredProcQuery(ElementType, ProcedureName);
      foreach (var item in Parameters) {
        var p = new QueryParameter(item.Name, item.ParameterType);
        p.Value = item.Value;
        clone.Parameters.Add(p);
      }
      // Tag and QueryStrategy are not copied, so the clone falls back to their defaults.
      clone.EntityManager = EntityManager;
      clone.DataSourceKeyName = DataSourceKeyName;
      clone.CommandTimeout = CommandTimeout;
      return clone;
    }

    /// <summary>
    /// Type of this Query when executed
    /// </summary>
    public Type QueryableType { get; private set; }

    /// <summary>
    /// The type of the objects returned by this query.
    /// </summary>
    public Type ElementType { get; private set; }

    private QueryStrategy _queryStrategy = QueryStrategy.DataSourceOnly;

    /// <summary>
    /// The query strategy to use for this query.
    /// </summary>
    /// <remarks>May only be set to DataSourceOnly
    /// An exception will be thrown if set to any other fetch strategy.</remarks>
    public QueryStrategy QueryStrategy {
      get { return _queryStrategy; }
      set {
        // A null strategy is ignored and the previous value stays in place.
        if (value == null) return;
        // Any fetch strategy other than DataSourceOnly throws, so the cache is never consulted for
        // a stored procedure query.
        if (value.FetchStrategy != FetchStrategy.DataSourceOnly) {
          throw new FensaFenException("FetchStrategy for StoredProcQuery must be DatasourceOnly");
        }
        _queryStrategy = value;
      }
    }

    /// <summary>
    /// associated EntityManager
    /// </summary>
    public EntityManager EntityManager { get; set; }

    /// <summary>
    /// Command timeout used for this particular query.  Setting this value will override the 
    /// default command timeout for this entity manager that is determined by its data source(s). 
    /// </summary>
    /// <remarks>
    /// Fully override the default timeout for this entity manager/query combo, the CommandTimout should be set to the same value as
    /// the 'QueryTimeout' connection string parameter or the 'queryTimeout' DataSourceKey attribute in the app.config.
    /// </remarks>
    public int CommandTimeout { get; set; }

    /// <summary>
    /// Return a new IEntityFinder instance that may be used to execute this query.
    /// </summary>
    /// <param name="manager">EntityManager instance to use when executing this query</param>
    /// <returns>An IEntityFinder object</returns>
    public IEntityFinder CreateFinder(EntityManager manager) {
      return new StoredProcFinder(manager, this);
    }

    /// <summary>
    /// Override of the .Equals method.  Performs matching on the ReturnType, ProcedureName and the in parameters only.
    /// </summary>
    /// <param name="obj">To be tested</param>
    /// <returns>Is Equals?</returns>
    public override bool Equals(object obj) {
      var sproc = obj as StoredProcQuery;
      if (sproc == null) return false;
      // Equality uses only the element type, procedure name and parameters in order; Tag, timeout
      // and data source key are ignored.
      if (sproc.ElementType != this.ElementType) return false;
      if (sproc.ProcedureName != this.ProcedureName) return false;
      if (!sproc.Parameters.SequenceEqual(this.Parameters)) return false;

      return true;
    }

    /// <summary>
    /// Override of the GetHashCode method.  Based upon the ReturnType, ProcedureName and in Parameters.
    /// </summary>
    /// <returns>The hash code</returns>
    public override int GetHashCode() {
      // Hash uses the same three parts as Equals so equal queries hash alike; a null ProcedureName
      // throws here.
      return ElementType.GetHashCode() ^ ProcedureName.GetHashCode() ^ Parameters.GetAggregateHashCode();
    }

    /// <summary>
    /// Override of .ToString method
    /// </summary>
    public override string ToString() {
      var sb = new StringBuilder();
      sb.Append("StoredProcQuery: [");
      sb.Append(ElementType.Name);
      sb.Append("] ");
      sb.Append(ProcedureName);
      return sb.ToString();
    }
  }

  /// <summary>
  /// EntityQuery surrogate to pass EntityQuery over the wire
  /// </summary>
  [DataContract]
  public class StoredProcQuerySurrogate : IEntityQuerySurrogate {
    private StoredProcQuery _query;

    /// <summary>
    /// Internal constructor, so surrogates are made inside this library or by the serializer.
    /// </summary>
    internal StoredProcQuerySurrogate(StoredProcQuery query) {
      _query = query;
    }

    IEntityQuery IEntityQuerySurrogate.ToIEntityQuery() {
      return _query;
    }

    /// <summary>
    /// Order 0 makes this member deserialize first, because its setter creates the query that every
    /// later setter writes into.
    /// </summary>
    [DataMember(Order = 0)]
    public ITypeWrapper ReturnTypeWrapper {
      get {
        return _query.ElementType.CreateTypeWrapper();
      }
      set {
        // Replaces the wrapped query with a fresh one built from the element type alone; all other
        // fields arrive through the setters that follow.
        _query = new StoredProcQuery(value.Type);
      }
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
      get {
        // Returns a copy, so the serializer never holds the live parameter list.
        return _query.Parameters.ToList();
      }
      set {
        // Appends rather than replaces, so this relies on the query having just been freshly
        // created by ReturnTypeWrapper.
        value.ForEach(p => _query.Parameters.Add(p));
      }
    }

    [DataMember(Order = 1)]
    public object Tag {
      get { return _query.Tag; }
      set { _query.Tag = value; }
    }

    [DataMember(Order = 1)]
    public QueryStrategy QueryStrategy {
      get { return _query.QueryStrategy; }
      set { _query.QueryStrategy = value; }
    }

    [DataMember(Order = 1)]
    public int CommandTimeout {
      get { return _query.CommandTimeout; }
      set { _query.CommandTimeout = value; }
    }
  }
}
