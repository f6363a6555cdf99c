using FensaFen.Core;
using FensaFen.Core.Composition;
using System.ComponentModel.Composition;
using FensaFen.EntityModel.Edm;
using FensaFen.Validation;
using System.Linq;
using System;
using FensaFen.Core.Reflection;
using System.Collections.Generic;
using System.Security.Principal;
using System.Reflection;
using FensaFen.EntityModel.Security;
using System.Data.Common;
using System.Transactions;
using FensaFen.Core.DomainServices;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// EntityServerQueryInterceptor is an interceptor which is automatically applied on the server to all
  /// EntityQuery requests prior to their being executed. By providing a method which inherits from
  /// this class and by setting the EntityServer.QueryInterceptorName = "MyServerQueryInterceptorName"
  /// it is possible to modify the behavior of any query request that the entityServer ( the EntityServer 
  /// whose QueryInterceptorName value has been set so that it matches the Name property 
  /// of this interceptor) handles.  
  /// </summary>
  [DefaultExport(typeof(EntityServerQueryInterceptor))]
  public class EntityServerQueryInterceptor {
    private IEntityQuery _entityQuery;
    private EntityManager _entityManager;
    private EntityQueryFilterCollection _queryFilters;
    private SessionBundle _sessionBundle;
    private IEntityServer _entityServer;
    private DataQueryResultCollection _result;
    private List<Object> _queriedEntities;

    internal DataQueryResultCollection Execute(IEntityQuery entityQuery,
          SessionBundle sessionBundle, IEntityServer entityServer) {
      _entityQuery = entityQuery;
      _sessionBundle = sessionBundle;
      _entityServer = entityServer;

      OnAuthorizeQuery();

      if (! ResultsForced)
        OnFilterQuery();

      if (!ResultsForced)
        OnExecuteQuery();

      if (!ResultsForced)
        OnAuthorizeQueryResult();

      return _result;
    }

    /// <summary>
    /// Returns or sets the query being intercepted.
    /// </summary>
    protected IEntityQuery Query {
      get {
        return _entityQuery;
      }
      set {
        _entityQuery = value;
      }
    }


    /// <summary>
    /// Indicates whether this query is being requested from the server itself.
    /// </summary>
    protected Boolean IsServerQuery {
      get {
        return _sessionBundle.IsServerSessionBundle;
      }
    }

    /// <summary>
    /// The default authorization for types without either a [ClientCanQuery] attribute or [Authorize] attribute.
    /// </summary>
    protected virtual Boolean DefaultAuthorization {
      get {
        return true;
      }
    }

    /// <summary>
    /// The default client query permissions.
    /// </summary>
    protected virtual ClientQueryPermissions DefaultClientQueryPermissions {
      get {
        return ClientQueryPermissions.AllowIncludes | ClientQueryPermissions.AllowProjections;
      }
    }

    /// <summary>
    /// The IPrincipal making the current request.
    /// </summary>
    protected IPrincipal Principal {
      get {
        return System.Threading.Thread.CurrentPrincipal;
      }
    }

    /// <summary>
    /// The request context for this query.
    /// </summary>
    protected Object Context { get; set; }

    /// <summary>
    /// An EntityManager instance that is configured to allow save operations from the server.
    /// The returned EntityManager has a ServerSession that also allows acces to DataSources, but
    /// no EntityManager.EntityChanging or EntityManager.EntityChanged events attached.
    /// </summary>
    protected EntityManager EntityManager {
      get {
        if (_entityManager == null) {
          _entityManager = _entityServer.CreateServerEntityManager(null);
          _entityManager.VerifierEngine = _entityServer.ConcurrentVerifierEngine;
          
        }
        return _entityManager;
      }

    }

    /// <summary>
    /// Authorize the requester of this query to verify that the query can be issued.
    /// By default this method tests that all of the types ( including any included types )
    /// references in the query results are authorized to be queried ( using the rules depicted
    /// in the <see cref="ClientCanQueryAttribute"/>. 
    /// If true this method proceeds to the execute query method. If false, an EntityServerException is thrown. 
    /// If an exception is thrown during this method then the <see cref="OnError"/> 
    /// method is called.
    /// </summary>
    /// <returns></returns>
    protected virtual Boolean AuthorizeQuery() {
      IEnumerable<Type> types;
      EntityQuery eq = this.Query as EntityQuery;
      if (eq != null){
        CheckClientQueryPermissions(eq);
        if (eq.IsNamedQuery) eq = eq.OriginalClientQuery;
        types = eq.GetReferencedEntityTypes(true);
      } else {
        types = this.Query.GetReferencedEntityTypes(true);
      }
      
      var failedTypes = types.Where(t=>!InternalCanQuery(t));
      if (failedTypes.Any()){
        ThrowCanQueryException(failedTypes);
      }
      return true;  
    }

    private void ThrowCanQueryException(IEnumerable<Type>types ){
      var typeString = types.Select(t=>t.ToString()).ToAggregateString(", ");
      var msg = string.Format("The following types have not been authorized as a queryable for this user: {0}", typeString);
      throw new EntityServerException(msg, null, PersistenceOperation.Query, PersistenceFailure.Authorization );
    }

    private void CheckClientQueryPermissions(EntityQuery entityQuery){
      var clientPermissions = GetClientQueryPermission(entityQuery);
      if (entityQuery.IsNamedQuery) entityQuery = entityQuery.OriginalClientQuery;
      var queryPermissions = ClientQueryPermissions.Minimal;
      if (entityQuery.QueryableType != entityQuery.ElementType) 
        queryPermissions |= ClientQueryPermissions.AllowProjections;
      if (entityQuery.IncludePaths.Any())
        queryPermissions |= ClientQueryPermissions.AllowIncludes;
      var permissionFailure = queryPermissions & ~clientPermissions;
      if (permissionFailure > 0){
        var msg = string.Format(
          "This query does not have the '{0}' client query permission authorized for this user.",
          Enum.Format(typeof(ClientQueryPermissions), permissionFailure, "G"));
        throw new EntityServerException(msg, null, PersistenceOperation.Query, PersistenceFailure.Authorization );
      }
    }

    /// <summary>
    /// Returns a set of <see cref="ClientQueryPermissions"/> for this query / principal combination.
    /// </summary>
    /// <param name="entityQuery">The query being tested ( a named query will have already been resolved at this point )</param>
    /// <returns></returns>
    protected virtual ClientQueryPermissions GetClientQueryPermission(EntityQuery entityQuery){
      if (IsServerQuery) return  ClientQueryPermissions.AllowIncludes | ClientQueryPermissions.AllowProjections;

      if (entityQuery.NamedQueryMethod!=null){
        var queryAttrs = entityQuery.NamedQueryMethod.GetCustomAttributes(typeof(ClientQueryPermissionsAttribute), true).Cast<ClientQueryPermissionsAttribute>();
        if (queryAttrs.Any()) {
          return queryAttrs.Select(a=>a.GetClientQueryPermissions(_sessionBundle.Principal)).Aggregate((p1,p2)=>p1|p2);
        }
      }
      var entityMetadata = EntityMetadataStore.Instance.GetEntityMetadata(entityQuery.QueryableType, false);
      if (entityMetadata != null){
        var permissions = entityMetadata.GetClientQueryPermissions(_sessionBundle.Principal);
        if (permissions.HasValue) return permissions.Value;
      }
      return DefaultClientQueryPermissions;
    }

    /// <summary>
    /// Indicates whether the query has permissions to query a specified type.
    /// </summary>
    /// <param name="type">Type of entity</param>
    protected virtual Boolean ClientCanQuery(Type type) {
      if (! EntityMetadata.IsEntityType(type))
        return true;  // may be a QDC type

      var authorizations = AuthorizationHelperFns.GetAuthorizeType(type);
      if (IsServerQuery) return true;

      authorizations(_sessionBundle.Principal);

      EntityMetadata metadata = EntityMetadataStore.Instance.GetEntityMetadata(type, true);
      return metadata.AuthorizeQuery(_sessionBundle.Principal, DefaultAuthorization);
    }


    /// <summary>
    /// A EntityQueryFilterCollection that ( normally ) is applied to the query prior to its execution.  By default
    /// pessimistic queries have the 'UnsavedEntityQueryFilter' applied - but this can be disabled by simply calling
    /// QueryFilters.Remove((new UnsavedEntityQueryFilter().Key)) within the OnFilterQuery method. Otherwise, adding
    /// additional filters is as easy as calling QueryFilters.Add( &lt;your query filter&gt; ). The 'Filter' method
    /// will only be invoked by pessimistic queries.
    /// </summary>
    protected EntityQueryFilterCollection QueryFilters {
      get {
        if (_queryFilters == null) {
          _queryFilters = new EntityQueryFilterCollection();
        }
        return _queryFilters;
      }
    }

    /// <summary>
    /// Allows adding logic that will be executed against the query prior to its execution.
    /// </summary>
    /// <returns></returns>
    protected virtual Boolean FilterQuery() {
      return true;
    }

    /// <summary>
    /// Fetches the results of a query
    /// </summary>
    /// <returns></returns>
    protected virtual Boolean ExecuteQuery() {
      if (QueryFilters != null && _entityQuery is EntityQuery) {
        _entityQuery = ((EntityQuery) _entityQuery).Filter(QueryFilters);
      }

      TraceFns.WriteLine("Fetch ... " + _entityQuery);
      IDataSourceKey dsKey = GetDataSourceKey();
      _result = Fetch(_entityQuery, dsKey);
      
      return true;
    }

    /// <summary>
    /// Normally false, if true, then each DataQueryResult will be authorized.
    /// </summary>
    protected virtual Boolean ShouldAuthorizeQueryResult {
      get { return false;}
    }

    /// <summary>
    /// Execute logic to authenticate query results returned from the server.
    /// Only executed if ShouldAuthorizeQueryResult is true.
    /// </summary>
    /// <returns></returns>
    protected virtual Boolean AuthorizeQueryResult() {
      _result.Results.ForEach(dqr=>{
        var qra = new QueryResultAuthenticator(QueriedEntities, InternalCanQuery);
        qra.Process();
      });

      return true;
    }


    /// <summary>
    /// A list of all of the entities returned by the currently executed query.  
    /// This can be used when the the 'ExecuteQuery' or 'AuthorizeQueryResult' overrides
    /// have returned false, but you need to examine and posibly change the results returned 
    /// before normal processing of the results continues.
    /// </summary>
    protected List<Object> QueriedEntities {
      get  {
        if (_result == null) throw new InvalidOperationException("The QueriedEntities property is only available after the Query has executed");
        if (_queriedEntities == null) {
          _queriedEntities = _result.GetEntities().ToList();
        }
        return _queriedEntities;
      }
    }

    /// <summary>
    /// Called to force the set of results to be returned to the client when processing must be completely taken over.
    /// </summary>
    /// <param name="result">The results to return.  Generally this will either be an IEnumerable or IQueryable
    /// depending on whether the query is a single or multiple result query ( although either can be Queryable if desired ).</param>
    /// <param name="navSet">Used when IQueryables are returned.  This param can usually be omitted.  When specified should be
    /// derived from the 'Query' property.</param>
    /// <param name="queryInfo">Use when IQueryables are returned. This para m can usually be omitted. When specified it should be
    /// derived from the 'Query' property.</param>
    protected void ForceResult(Object result, NavigationSet navSet = null, QueryInfo queryInfo = null){
      Type ofType = _entityQuery.ElementType;
      if ((navSet == null || queryInfo == null) && _entityQuery is EntityQuery) {
        var navInfo = EdmQueryExecutor.GetNavigationInfo(_entityQuery as EntityQuery, (IQueryable)_entityQuery, ofType);
        navSet = navSet ?? navInfo.Item1;
        queryInfo = queryInfo ?? navInfo.Item2;
      }
      _result = ObjectQueryProcessor.Instance.ProcessResults(result, ofType, navSet, queryInfo);
      ResultsForced = true;	
    }

    /// <summary>
    /// Whether results have been forced.
    /// </summary>
    public Boolean ResultsForced { get; private set; }

    /// <summary>
    /// An an optional override intended to be overriden by the user to clean up resources in the event of an error condition.
    /// </summary>
    protected virtual void OnError(Exception e, PersistenceFailure failureType) {
    }


    // method called from within the interceptor.
    private void OnAuthorizeQuery() {
      try {
        if (AuthorizeQuery()) return;
        HandleCancel("Cancelled during AuthorizeQuery");
      } catch (Exception e) {
        HandleException(e, PersistenceFailure.Authorization);
      } 
    }

    private void OnFilterQuery() {
      try {
        if (FilterQuery()) return;
        HandleCancel("Cancelled during FilterQuery");
      } catch (Exception e) {
        HandleException(e, PersistenceFailure.QueryFilter);
      }
    }

    private void OnExecuteQuery() {
      try {
        if (ExecuteQuery()) return;
        HandleCancel("Cancelled during ExecuteQuery");
      } catch (Exception e) {
        HandleException(e, PersistenceFailure.Data);
      }
    }


    private void OnAuthorizeQueryResult() {
      if (IsServerQuery) return;
      if (!ShouldAuthorizeQueryResult) return;
      try {
        if (AuthorizeQueryResult()) return;
        HandleCancel("Cancelled during AuthorizeQueryResult");
      } catch (Exception e) {
        HandleException(e, PersistenceFailure.Authorization);
      }
    }

    internal virtual Boolean InternalCanQuery(Type type){
      return ClientCanQuery(type);
    }

    private IDataSourceKey GetDataSourceKey() {
      IDataSourceKey dsKey = null;

      Type qType = _entityQuery.QueryableType == null ? _entityQuery.ElementType : _entityQuery.QueryableType;
      if (typeof (IEntity).IsAssignableFrom(qType) || typeof (IComplexObject).IsAssignableFrom(qType)) {
        dsKey = _entityServer.DataSourceResolver.GetDataSourceKey(qType);
        if (dsKey == null) {
          throw new FensaFenException("No datasource key found for this entity type: " + qType);
        }
      } else {
        var storedProcQuery = _entityQuery as StoredProcQuery;
        if (storedProcQuery != null) {
          dsKey = _entityServer.DataSourceResolver.GetDataSourceKey(storedProcQuery.DataSourceKeyName);
          if (dsKey == null) {
            throw new FensaFenException("No datasource key found for this stored procedure: " + storedProcQuery.ProcedureName);
          }
        }
      }
      return dsKey;
    }

    // synchronous version
    private DataQueryResultCollection Fetch(IEntityQuery query, IDataSourceKey dsKey) {

      var executor = _entityServer.QueryExecutorProvider.GetExecutor(query);
      DataQueryResultCollection queryResults;
      var txnSettings = query.QueryStrategy.TransactionSettings;

      var useTransactionScope = txnSettings.UseTransactionScope;

      if (useTransactionScope) {
        var scope = new TransactionScope(TransactionScopeOption.Required, txnSettings.ToTransactionOptions());
        using (scope) {
          queryResults = executor.Execute(query, dsKey);
          scope.Complete();
        }
      } else {
        queryResults = executor.Execute(query, dsKey); 
      }
      return queryResults;
    }


    private void HandleCancel(String message) {
      throw new EntityServerException(message, null, PersistenceOperation.Query, PersistenceFailure.Cancelled);
    }

    private void HandleException(Exception e, PersistenceFailure failureType) {
      var saveException = e as EntityServerException;
      if (saveException != null){
        OnError(saveException, saveException.FailureType);
      } else {
        OnError(e, failureType);
      }
      throw e;

    }

  }
}
