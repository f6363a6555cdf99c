/*
 * Runs entity queries against an Entity Framework object context and returns their results
 * together with a QueryInfo that classifies them as mergeable and/or query-cacheable. Execute
 * creates a fresh executor for each call, binds it to the data source key, refreshes the metadata
 * map and fills in a default entity set name. A named query that already yields an enumerable is
 * run as is. Any other query is first rewritten by EdmTransformVisitor against a lazily created
 * ObjectContext. Queries that return a single value or element go through ProcessExecuteQuery and
 * sequence queries through ProcessQuery. Both paths build navigation sets from the query's include
 * paths and from the expression itself (inversion), add Include calls, and pass execution to
 * ObjectQueryProcessor; fetch strategy and inversion mode decide which combinations throw
 * QueryInversionServerException.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.EntityModel;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.ComponentModel.Composition;

using FensaFen.Core;
using FensaFen.Linq;

using FensaFen.Core.Reflection;
using System.Data.Common;
using FensaFen.Core.Composition;

using System.Diagnostics;

namespace FensaFen.EntityModel.Edm {

  [ExportMetadata("IsFake", false)]
  [DefaultExport(typeof(IEntityQueryExecutor))]
  internal class EdmQueryExecutor : IEntityQueryExecutor {
    public EdmQueryExecutor() {      
    }
    public void Initialize(CompositionContext compositionContext) {
    }

    /// <summary>
    /// Claims EntityQuery instances whose queryable type is an IEntity or whose named query is
    /// already an enumerable; everything else is left for other executors.
    /// </summary>
    public Func<IEntityQuery, bool> IsApplicable {
      get { 
        return q => {
          var eq = q as EntityQuery;
          if (eq == null) { return false; }
          if (typeof (IEntity).IsAssignableFrom(q.QueryableType) || eq.NamedQueryResultIsEnumerable) {
            return true;
          } else {
            return false;
          }
        };
      }
    }

    /// <summary>
    /// A new executor is built for every call, so EdmKey and the lazily created context never carry
    /// over from one execution to the next, and the instance this is called on keeps no state.
    /// </summary>
    public DataQueryResultCollection Execute(IEntityQuery query, IDataSourceKey edmKey) {
      var extension = new EdmQueryExecutor();
      return extension.ExecuteCore(query, edmKey);
    }

    /// <summary>
    /// EdmKey must be assigned first because the Context property builds the ObjectContext from it
    /// on first use, and the metadata map is updated before any entity info lookup. The default
    /// entity set name is written onto the query object itself.
    /// </summary>
    private DataQueryResultCollection ExecuteCore(IEntityQuery query, IDataSourceKey edmKey) {

      EdmKey        = (EdmKey)edmKey;
      EdmMetadataHelper.Instance.UpdateMapFor(EdmKey);

      var entityQuery = (EntityQuery)query;

      if (String.IsNullOrEmpty(entityQuery.EntitySetName)) {
        var entityInfo = EdmMetadataHelper.Instance.GetEntityInfoForClientClrType(entityQuery.QueryableType, true);
        entityQuery.EntitySetName = entityInfo.DefaultEntitySetName;
      }

      // A named query whose result is already enumerable skips translation: its NamedQuery
      // supplies the provider that runs the query's expression unchanged.
      if (entityQuery.NamedQueryResultIsEnumerable) {
        var edmSource = entityQuery.NamedQuery;
        var edmExpr = entityQuery.Expression;
        return entityQuery.IsExecuteQuery ? ProcessExecuteQuery(entityQuery, edmSource, edmExpr) : ProcessQuery(entityQuery, edmSource, edmExpr);
        
      } else {
        return TranslateAndExecuteQuery(entityQuery, edmKey);
      }

    }

    private DataQueryResultCollection TranslateAndExecuteQuery(EntityQuery query, IDataSourceKey edmKey) {
      // vital pattern in case of exception - else we may leave context undisposed and in an unknown state
      var context = new EFContext(Context, edmKey);
      try {

        // A timeout of zero or less leaves the context's current CommandTimeout in place.
        if (query.CommandTimeout > 0) {
          Context.CommandTimeout = query.CommandTimeout;
        }

        // The visitor rewrites the client expression for Context and records the EF queryable it
        // is rooted on in EdmSource, which is read only after Visit has finished.
        var transformer = new EdmTransformVisitor(Context);
        Expression edmExpr;
        try {
          edmExpr = transformer.Visit(query.Expression);
        } catch (Exception ex) {
          if (ex is ArgumentException || ex is InvalidOperationException) {
            if (ex.Message.Contains(" is not defined ")) {
              var msg2 = "Something in this query is not supported by the Microsoft Entity Framework. ";
              msg2 += "Perhaps the query compares entities or non-primitive types.  ";
              msg2 += " For example, “Where(o => o == anOrder)” compares Order entities. ";
              msg2 += " Instead, please try “Where(o => o.Id == anOrder.Id)” which compares integer Id values.";
              throw new EntityServerException(msg2, ex, PersistenceOperation.Query, PersistenceFailure.Other);

            }
          }
          throw;
        }
        var edmSource = transformer.EdmSource;

        if (query.IsExecuteQuery) {
          return ProcessExecuteQuery(query, edmSource, edmExpr);
        } else {
          return ProcessQuery(query, edmSource, edmExpr);
        }
      } finally {
        if (context != null) { context.Dispose(); }  // vital pattern in case of exception - else we may leave undisposed context
      }
    }

    /// <summary>
    /// Handles queries that return one value. For element operators, the source query under the
    /// operator gives the EDM result type and the classification. Other scalars have no base query:
    /// they get a plain QueryInfo and their result is wrapped in a PrimitiveDataBlock.
    /// </summary>
    private DataQueryResultCollection ProcessExecuteQuery(EntityQuery query, IQueryable edmSource, Expression edmExpr) {
      var strategy = query.QueryStrategy.FetchStrategy;
      // DataSourceAndCache is rejected before any work is done, because it would need a union of
      // two scalar results.
      if (strategy == FetchStrategy.DataSourceAndCache) {
        throw new EntityServerException("This query cannot have a FetchStrategy of DataSourceAndCache. " +
        "DataSourceAndCache implies  a union of the results of a DataSource query and a CacheOnly query. " +
        "This query returns a scalar result and the union  of two scalar values is undefined. You should " +
        "use a FetchStrategy of either DataSourceOnly or CacheOnly.");
      }

      // Null unless the outermost call is one of ElementQueryOperatorNames; e.g.
      // src.Where(p).First() yields the queryable for src.Where(p), while src.Count() yields null.
      var baseQuery = GetBaseQuery(edmSource, edmExpr);
      // Generated SQL is written only for a base query, so a scalar such as Count logs nothing
      // here.
      var logQueries = FensaFenConfig.Instance.Logging.ShouldLogSqlQueries || EdmKey.LogTraceString;
      if (logQueries) {
        ObjectQueryProcessor.WriteGeneratedSql(baseQuery);
      }
      QueryInfo queryInfo;
      TypeUsage resultTypeUsage;

      // unlike ExecuteQuery, Single, etc. cannot usually be converted into an "equivalent" query (and because they are not used much we have not optimized for it)
      // in other words, even if the base query is an entity query, we cannot transform a method like Single, First, ect. into a new query that we can use
      // as a "substitute"
      if (baseQuery != null) {
        resultTypeUsage = GetResultTypeUsage(baseQuery);
        queryInfo = GetExecuteQueryInfo(query, edmExpr, resultTypeUsage);
      } else {
        // Without a base query the result is not an entity, so DataSourceThenCache, which caches
        // only entity results, throws here in both branches; only the message depends on whether
        // the element type is predefined.
        if (strategy == FetchStrategy.DataSourceThenCache) {
          if (query.ElementType.IsPredefinedType(true)) {
            throw new QueryInversionServerException("This query cannot be run with a DataSourceThenCache fetch strategy " +
            "because it does not return either entities or an entity.  Only queries that return entities may be cached. "
             + "This query returns a result of type: " + query.ElementType.ToString());
          } else {
            throw new QueryInversionServerException("This query is not automatically invertible. (ExecuteQuery). " +
           "It cannot be executed unless either its QueryInversionMode is set to 'Manual' or its FetchStrategy is set to " +
           "Optimized, DataSourceOnly or CacheOnly");
          }

        }
        // A null resultTypeUsage marks the primitive path: there is no navigation set, and the
        // result is wrapped in a PrimitiveDataBlock below.
        resultTypeUsage = null;
        queryInfo = new QueryInfo();
      }

      var navigationSet = GetNavigationSetForExecuteQuery(query, resultTypeUsage);

      if (navigationSet != null) {
        // T-SQL does not permit applying Include operators inside sub-queries
        // so we have to convert the query to be able to apply Includes to it.
        var objectQuery = AddIncludeOperations(edmSource, navigationSet);
        // Every occurrence of edmSource inside edmExpr is replaced by the Include-bearing query,
        // so the includes sit on the source and not on the element operator.
        var transformer = new ConstantTransformVisitor(edmSource, objectQuery);
        edmExpr = transformer.Visit(edmExpr);
      }

      // apply First to the query to ensure only 1 item is returned
      // eventhough 'First' must have been permitted on the client - we 'know' that it will not be invertable
      // and tell the user so - because of fetch strategy settings.
      var fetchStrategy = query.QueryStrategy.FetchStrategy;
      if (fetchStrategy == FetchStrategy.Optimized || fetchStrategy == FetchStrategy.DataSourceThenCache) {
        var transformer = new FirstOrDefaultVisitor();
        edmExpr = transformer.Visit(edmExpr);
      }

      object result;
      try {
        // The thread-local flag is set only around the provider call and is cleared in finally, so
        // a failed execution does not leave later work on this thread in materializing mode.
        SerializationContext.ThreadLocalValue = SerializationContext.Materializing;
        result = edmSource.Provider.Execute(edmExpr);
      } finally {
        SerializationContext.ThreadLocalValue = null; //back to use default
      }

      IDataBlock dataBlock  =  null;
      DataQueryResultCollection results;
      if (resultTypeUsage == null) {
        dataBlock = new PrimitiveDataBlock(result, query.ElementType);
        results = new DataQueryResultCollection(new DataQueryResult(dataBlock), queryInfo);
      } else {
        // clientClrType stays null when the result is not an entity type or when the metadata
        // helper has no info for it; the processor receives that null.
        var resultType = resultTypeUsage.EdmType;
        Type clientClrType = null;
        if (resultType is EntityType) {
          var entityTypeInfo = EdmMetadataHelper.Instance.GetEntityInfo((EntityType)resultType);
          if (entityTypeInfo != null) {
            clientClrType = entityTypeInfo.ClientClrType;
          }
        }
        results = ObjectQueryProcessor.Instance.ProcessResults(result, clientClrType, navigationSet, queryInfo);
      }
      return results;
    }

    /// <summary>
    /// Returns null when there is no result type, when the result is neither an entity nor a
    /// collection of entities, or when the query has no include paths.
    /// </summary>
    private static NavigationSet GetNavigationSetForExecuteQuery(EntityQuery query, TypeUsage resultTypeUsage) {
      NavigationSet navigationSet = null;
      if (resultTypeUsage != null) {
        var entityType = GetEntityType(resultTypeUsage);
        EdmStructuralInfo structuralInfo = null;
        if (entityType != null) {
          structuralInfo = EdmMetadataHelper.Instance.GetStructuralInfo(entityType);
          navigationSet = GetNavigationSetForInclude(query, structuralInfo?.ClientClrType);
        }
      }
      return navigationSet;
    }

    /// <summary>
    /// Manual returns Mergeable. Optimizing means Optimized or DataSourceThenCache, or mode On;
    /// otherwise the result is Mergeable. A non-entity result, or an entity whose expression yields
    /// navigation paths or an error, throws under DataSourceThenCache or On and is otherwise
    /// Mergeable. An entity whose expression yields neither adds QueryCacheable. E.g. Optimized
    /// with Try over Orders and no navigation in the expression gives Mergeable | QueryCacheable.
    /// </summary>
    private static QueryInfo GetExecuteQueryInfo(EntityQuery query, Expression edmExpr, TypeUsage resultTypeUsage) {

      var inversionMode = query.QueryStrategy.InversionMode;
      var fetchStrategy = query.QueryStrategy.FetchStrategy;

      if (inversionMode == QueryInversionMode.Manual) {
        return new QueryInfo(QueryClassification.Mergeable);
      }

      var optimizing = fetchStrategy == FetchStrategy.DataSourceThenCache || fetchStrategy == FetchStrategy.Optimized;
      optimizing = optimizing || inversionMode == QueryInversionMode.On;
      if (optimizing) {
        // resultTypeUsage comes from the base query here; GetEntityType returns null for
        // projections and other non-entity results.
        var entityType = GetEntityType(resultTypeUsage);
        if (entityType == null) {
          if (fetchStrategy == FetchStrategy.DataSourceThenCache || inversionMode == QueryInversionMode.On) {
            throw new QueryInversionServerException("This query is not automatically invertible. (ExecuteQuery). " +
            "It cannot be executed unless either its QueryInversionMode is set to 'Manual' or its FetchStrategy is set to " +
            "Optimized, DataSourceOnly or CacheOnly and its QueryInversionMode set to 'Off' or 'Try' ");
          } else {
            return new QueryInfo(QueryClassification.Mergeable);
          }
        }
        var structuralInfo = EdmMetadataHelper.Instance.GetStructuralInfo(entityType);

        var navigationSet = NavigationPropertyExpressionVisitor.GetNavigationSet(structuralInfo.ClientClrType, edmExpr);
        var invertible = navigationSet.HasError || navigationSet.NavigationPaths.Count > 0;
        if (invertible) {
          if (fetchStrategy == FetchStrategy.DataSourceThenCache || inversionMode == QueryInversionMode.On) {
            throw new QueryInversionServerException("This query is not automatically invertible. (ExecuteQuery). " +
            "It cannot be executed unless either its QueryInversionMode is set to 'Manual' or its FetchStrategy is set to " +
            "Optimized, DataSourceOnly or CacheOnly");
          } else {
            return new QueryInfo(QueryClassification.Mergeable);
          }
        } else {
          return new QueryInfo(QueryClassification.Mergeable | QueryClassification.QueryCacheable);
        }
      } else {
        return new QueryInfo(QueryClassification.Mergeable);
      }
    }

    /// <summary>
    /// The provider must return an ObjectQuery&lt;T&gt;, because GetResultTypeUsage calls
    /// GetResultType dynamically and AddIncludeOperations finds Include by reflection on that type.
    /// The QueryInfo from GetNavigationInfo overwrites whatever the processor attached to the
    /// results.
    /// </summary>
    private DataQueryResultCollection ProcessQuery(EntityQuery entityQuery, IQueryable edmSource, Expression edmExpr) {

      var edmQuery = edmSource.Provider.CreateQuery(edmExpr);
      var queryOpType = edmQuery.GetType();
      if (!queryOpType.IsGenericType || queryOpType.GetGenericTypeDefinition() != typeof(ObjectQuery<>)) {
        throw new ArgumentException("edmQuery parameter is not of type 'ObjectQuery<>'");
      }
      var resultTypeUsage = GetResultTypeUsage(edmQuery);
      var structuralInfo = GetStructuralInfo(resultTypeUsage);
      var clientClrType = structuralInfo == null ? null : structuralInfo.ClientClrType;
      var tuple = GetNavigationInfo(entityQuery, edmQuery, clientClrType);
      var navigationSet = tuple.Item1;
      var queryInfo = tuple.Item2;
      // A navigation set with HasError adds no Include calls but is still passed on to the
      // processor.
      if (navigationSet != null && !navigationSet.HasError) {
        edmQuery = AddIncludeOperations(edmQuery, navigationSet);
      }

      var shouldLogQueries = FensaFenConfig.Instance.Logging.ShouldLogSqlQueries || this.EdmKey.LogTraceString;
      var results = ObjectQueryProcessor.Instance.ProcessQuery(edmQuery, resultTypeUsage.EdmType, navigationSet, shouldLogQueries);
      results.QueryInfo = queryInfo;
      return results;

    }

    /// <summary>
    /// When include paths exist, they form the result, and error-free inversion paths are added to
    /// that freshly built set together with the inversion ErrorMessage. Otherwise the inversion set
    /// is returned as is, possibly with an error. The QueryInfo receives true, the inversion set's
    /// IsQueryCacheable, and whether inversion found no paths.
    /// </summary>
    internal static Tuple<NavigationSet,QueryInfo> GetNavigationInfo(EntityQuery entityQuery, IQueryable realQuery, Type clientClrType) {
      var setFromInclude = GetNavigationSetForInclude(entityQuery, clientClrType);
      var setFromInversion = GetNavigationSetForInversion(entityQuery, realQuery, clientClrType);
      NavigationSet navigationSet = null;
      if (setFromInclude != null && setFromInclude.NavigationPaths.Any()) {
        if (setFromInversion == null || setFromInversion.HasError || ! setFromInversion.NavigationPaths.Any()) {
          navigationSet = setFromInclude;
        } else {
          navigationSet = setFromInclude;
          setFromInversion.NavigationPaths.ForEach(np => navigationSet.Add(np));
          navigationSet.ErrorMessage = setFromInversion.ErrorMessage;
        }
      } else {
        navigationSet = setFromInversion;   // navigationSet may have HasError set.
      }

      var queryInfo = new QueryInfo(true, setFromInversion.IsQueryCacheable, (setFromInversion != null && setFromInversion.NavigationPaths.Count == 0));

      return new Tuple<NavigationSet, QueryInfo>(navigationSet, queryInfo);
    }

    private static EdmStructuralInfo GetStructuralInfo(TypeUsage resultTypeUsage) {
      var entityType = GetEntityType(resultTypeUsage);
      EdmStructuralInfo structuralInfo = null;
      if (entityType != null) {
        structuralInfo = EdmMetadataHelper.Instance.GetStructuralInfo(entityType);
      }
      return structuralInfo;
    }

    /// <summary>
    /// Returns the entity type for an entity result, or the element type for a collection of
    /// entities; e.g. a collection of strings or of row types gives null.
    /// </summary>
    private static EntityType GetEntityType(TypeUsage resultTypeUsage) {
      if (BuiltInTypeKind.EntityType == resultTypeUsage.EdmType.BuiltInTypeKind) {
        return (EntityType)resultTypeUsage.EdmType;
      } else if (BuiltInTypeKind.CollectionType == resultTypeUsage.EdmType.BuiltInTypeKind) {
        var elementType = ((CollectionType)resultTypeUsage.EdmType).TypeUsage.EdmType;
        if (BuiltInTypeKind.EntityType == elementType.BuiltInTypeKind) {
          return (EntityType)elementType;
        }
      }
      return null;
    }

    /// <summary>
    /// Each include path is turned into a NavigationPath rooted at clientClrType; a null type with
    /// include paths throws because include paths need an entity root.
    /// </summary>
    internal static NavigationSet GetNavigationSetForInclude(EntityQuery query, Type clientClrType) {

      if (query.IncludePaths.Count == 0) return null;

      if (clientClrType == null) {
        throw new InvalidOperationException("IncludePaths can only be added to queries that return an entity or a collection of entities");
      }
      var navigationSet = new NavigationSet(clientClrType);
      if (query.IncludePaths.Count > 0) {
        query.IncludePaths.Select(ip => new NavigationPath(clientClrType, ip)).ForEach(
          np => navigationSet.Add(np));
      }
      return navigationSet;
    }

    [DebuggerStepThrough]
    internal static NavigationSet GetNavigationSetForInversion(EntityQuery query, IQueryable edmQuery, Type clientClrType) {
      var inversionStatus = ShouldInvert(query, clientClrType);

      if (clientClrType == null) return NavigationSet.Empty;

      var navigationSet = NavigationPropertyExpressionVisitor.GetNavigationSet(clientClrType, edmQuery.Expression);
      navigationSet.IsQueryCacheable = !navigationSet.HasError;

      if (inversionStatus == QueryInversionStatus.DoNotInvert) {
        return navigationSet.NavigationPaths.Any() ? NavigationSet.Empty : navigationSet;
 
      } else {
        if (navigationSet.HasError && inversionStatus == QueryInversionStatus.MustInvert) {
          throw new QueryInversionServerException("This query is not automatically invertible. " + navigationSet.ErrorMessage);
        } 
        return navigationSet;
      }
    }

    /// <summary>
    /// Include is looked up once on the runtime query type and called once per path, each call
    /// building on the query returned by the previous one; a null or empty set returns the input
    /// unchanged.
    /// </summary>
    private static IQueryable AddIncludeOperations(IQueryable objectQuery, NavigationSet navSet) {

      if (navSet == null || navSet.NavigationPaths.Count == 0) return objectQuery;
      var propertyPaths = navSet.NavigationPaths.Select(np => np.ToPropertyPath());
      var includeMethodInfo = objectQuery.GetType().GetMethod("Include");
      foreach (var propertyPath in propertyPaths) {
        objectQuery = (IQueryable)MemberInfoFns.FastMethodInvoke(objectQuery, includeMethodInfo, propertyPath);
      }
      return objectQuery;
    }

    /// <summary>
    /// Off and Manual give DoNotInvert, and an unrecognized mode throws. An entity result
    /// (clientClrType assignable to the queryable type) gives TryToInvert under Try and MustInvert
    /// under On. For a non-entity result, On throws when clientClrType is null or when
    /// QueryableType differs from ElementType, and otherwise falls through to MustInvert. Try
    /// throws under DataSourceThenCache and otherwise gives DoNotInvert.
    /// </summary>
    private static QueryInversionStatus ShouldInvert(EntityQuery query, Type clientClrType) {

      var inversionMode = query.QueryStrategy.InversionMode;
      if (inversionMode == QueryInversionMode.Off || inversionMode == QueryInversionMode.Manual) {
        return QueryInversionStatus.DoNotInvert;
      }
      if (inversionMode != QueryInversionMode.On && inversionMode != QueryInversionMode.Try) {
        throw new QueryInversionServerException("Unknown QueryInversionMode: " + inversionMode);
      }
      // does the query return an entity - in otherwords is elementType assignable from classClrType
      var returnsEntity = clientClrType != null && query.QueryableType.IsAssignableFrom(clientClrType);
      if (!returnsEntity) {
        if (inversionMode == QueryInversionMode.On) {
          if (clientClrType == null) {
            throw new QueryInversionServerException("This query is not automatically invertible. " +
            "QueryInversionMode must not be set to 'On' for this query because it returns an anonymous result type");
          } else if (query.QueryableType != query.ElementType) {
            throw new QueryInversionServerException("This query is not automatically invertible. " +
            "QueryInversionMode must not be set to 'On' for this query because it involves a projection operation " +
            "where the queryable type is different from the return type");
          }
        } else {
          var fetchStrategy = query.QueryStrategy.FetchStrategy;
          if (fetchStrategy == FetchStrategy.DataSourceThenCache && inversionMode != QueryInversionMode.Manual) {
            var msg = "This query is not automatically invertible and cannot be executed unless either its QueryInversionMode " +
            "is set to 'Manual' or its FetchStrategy is set to Optimized, DataSourceOnly or CacheOnly";
            throw new QueryInversionServerException(msg);
          } else {
            return QueryInversionStatus.DoNotInvert;
          }
        }
      }
      return inversionMode == QueryInversionMode.Try ? QueryInversionStatus.TryToInvert : QueryInversionStatus.MustInvert;
    }

    /// <summary>
    /// GetResultType is bound at runtime through dynamic, so the argument must be a query type that
    /// exposes it, such as ObjectQuery&lt;T&gt;; PassthruEsqlQueryExecutor calls this too.
    /// </summary>
    public static TypeUsage GetResultTypeUsage(IQueryable objectQuery) {
      TypeUsage resultTypeUsage = ((dynamic)objectQuery).GetResultType();
      return resultTypeUsage;

    }

    private static IQueryable GetBaseQuery(IQueryable edmSource, Expression edmExpr) {
      // 'First', 'Last', 'ElementAt, 'Single' etc.
      var methodCallExpr = edmExpr as MethodCallExpression;
      // Only the outermost call is checked, and only by its method name.
      if (methodCallExpr == null || !ElementQueryOperatorNames.Contains(methodCallExpr.Method.Name)) return null;
      // result is 'T' instead of IQueryable<T>
      var baseQueryExpr = methodCallExpr.Arguments[0];
      var query = edmSource.Provider.CreateQuery(baseQueryExpr);
      return query;
    }

    

    /// <summary>
    /// Created from EdmKey on first access and reused for the rest of this instance's life; because
    /// Execute uses a fresh instance, each execution gets its own context.
    /// </summary>
    private ObjectContext Context {
      get {
        if (_context == null) {
          _context = EdmKey.CreateContext();
        }

        return _context;
      }
    }

    private EntityConnection Connection {
      get { return (EntityConnection) Context.Connection; }
    }

    private void DumpObjectStateManager() {
      var objectStateManager = Context.ObjectStateManager;
      var objectStates = (System.Data.Entity.EntityState[])Enum.GetValues(typeof(System.Data.Entity.EntityState));
      foreach (var state in objectStates) {
        try {
          var entries = objectStateManager.GetObjectStateEntries(state);
          foreach (var entry in entries) {

          }
        } catch (Exception) { }  // ignore
      }


    }

    private ObjectContext _context;
    private EdmKey EdmKey { get; set; }

    /// <summary>
    /// GetBaseQuery matches these names against the outermost method call to detect queries that
    /// return one element.
    /// </summary>
    private static string[] ElementQueryOperatorNames = { "First", "FirstOrDefault", "Last", "LastOrDefault", "Single", "SingleOrDefault", "ElementAt", "ElementAtOrDefault" };


  }
}
