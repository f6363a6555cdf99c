using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.Core.Reflection;
using FensaFen.EntityModel.Edm.Resources;
using FensaFen.EntityModel.Query;
using FensaFen.Linq;

namespace FensaFen.EntityModel.Edm
{
    /// <summary>
    /// Query execution engine for querying an EntityManager with internal operations.
    /// </summary>
    [DefaultExport(typeof(IEntityQueryExecutor))]
    [ExportMetadata("IsFake", true)]
    public class EdmQueryExecutorFake : IEntityQueryExecutor
    {
        private EntityServerFakeBackingStore.Local _backingStore;

        /// <summary>
        /// Initializes a new instance of the <see cref="EdmQueryExecutorFake"/> class.
        /// </summary>
        public EdmQueryExecutorFake() { }
        #region IEntityQueryExecutor

        /// <summary>
        /// Initializes the query executor; allows the query executor to pick up import elements
        /// after creation, ie, from a composition container/catalog.
        /// </summary>
        /// <param name="compositionContext"><see cref="CompositionContext"/>.</param>
        public void Initialize(CompositionContext compositionContext)
        {
            CompositionContext = compositionContext;
        }

        /// <summary>
        /// Gets a function used to decide if a <see cref="IEntityQueryExecutor"/> can execute a query.
        /// </summary>
        public Func<IEntityQuery, bool> IsApplicable
        {
            get { return q => q is EntityQuery && (typeof(IEntity).IsAssignableFrom(q.QueryableType) || ((EntityQuery)q).NamedQueryResultIsEnumerable); } 
        }

        /// <summary>
        /// Executes an <see cref="IEntityQuery" />.
        /// </summary>
        /// <param name="query">The <see cref="IEntityQuery" />. Will always translate to an EntityQuery</param>
        /// <param name="edmKey">The <see cref="IDataSourceKey"/> for the data source we want to query.</param>
        /// <returns>
        /// The <see cref="DataQueryResultCollection" />.
        /// </returns>
        public DataQueryResultCollection Execute(IEntityQuery query, IDataSourceKey edmKey)
        {
            // Each call runs on a fresh instance so the per-call backing store field is never
            // shared between concurrent executions.
            return new EdmQueryExecutorFake { CompositionContext = CompositionContext }.ExecuteCore(query, edmKey);
        }

        /// <summary>
        /// Gets or sets the <see cref="CompositionContext"/>.
        /// </summary>
        public CompositionContext CompositionContext { get; private set; }

        #endregion

        private DataQueryResultCollection ExecuteCore(IEntityQuery query, IDataSourceKey edmKey)
        {
            // Queries take the same backing store lock as saves, so a query never sees a save
            // half-applied.
            lock (_backingStore = (EntityServerFakeBackingStore.Local)CompositionContext.GetFakeBackingStore(false))
            {
                var entityQuery = (EntityQuery)query;
                // When the element type differs from the expression's element type, as after a
                // projection, the query is rebuilt from its expression so ElementType matches the
                // result.
                if (!entityQuery.IsExecuteQuery &&
                    entityQuery.ElementType != TypeFns.GetElementType(entityQuery.Expression.Type)) {
                    var q = ((IQueryable)entityQuery).Provider.CreateQuery(entityQuery.Expression);
                    entityQuery = (EntityQuery)q;
                }

                return entityQuery.IsExecuteQuery
                    ? ProcessExecuteQuery(entityQuery)
                    : ProcessQuery(entityQuery);
            }
        }

        private DataQueryResultCollection ProcessExecuteQuery(EntityQuery query)
        {
            var fs = query.QueryStrategy.FetchStrategy;
            // A scalar result cannot be merged with a cache result, so this fetch strategy is
            // rejected before running.
            if (fs == FetchStrategy.DataSourceAndCache) {
                throw new EntityServerException("This query cannot have a FetchStrategy of "
                    + "DataSourceAndCache. DataSourceAndCache implies  a union of the results "
                    + "of a DataSource query and a CacheOnly query. This query returns a scalar result "
                    + "and the union  of two scalar values is undefined. You should use a FetchStrategy "
                    + "of "
                    + "either DataSourceOnly or CacheOnly.");
            }

            // The query is redirected to the backing store's manager and run against its cache, so
            // the fake store answers it without any data source (a named query too, whose strategy
            // may only be DataSourceOnly).
            var q = query.With(_backingStore.EntityManager);
            var result = q.ExecuteCacheQuery();
            // Translate the result into a DataQueryresultCollection
            if (query.ElementType.IsPredefinedType(true)) {
                var dt = new PrimitiveDataBlock(result, null);
                return CloneDqrc(new DataQueryResultCollection(new DataQueryResult(dt), null));

            } else {
                var entityType = query.ElementType;
                // Non-entity element types pass null so no entity processing is applied.
                var predType = typeof(IEntity).IsAssignableFrom(entityType) ? entityType : null;
                var navSet = EdmQueryExecutor.GetNavigationSetForInclude(query, predType);
                var result2 = ObjectQueryProcessor.Instance.ProcessResults(result, predType, navSet, null);

                return CloneDqrc(result2);
            }
        }

        private DataQueryResultCollection ProcessQuery(EntityQuery entityQuery)
        {
            var query = entityQuery.With(_backingStore.EntityManager);
            var result = query.ExecuteCacheQuery();
            var entityType = entityQuery.ElementType;
            // Anonymous or projected types are passed as null so the result processor treats them
            // as plain objects.
            if (entityType == null || !EntityMetadata.IsEntityType(entityType)) {
                entityType = null;
            }

            var navInfo = EdmQueryExecutor.GetNavigationInfo(entityQuery, (IQueryable)query, entityType);
            NavigationSet navSet = navInfo.Item1;
            QueryInfo queryInfo = navInfo.Item2;

            var processRes  = ObjectQueryProcessor.Instance
                .ProcessResults(result, entityType, navSet, queryInfo);
            return CloneDqrc(processRes);
        }

        internal DataQueryResultCollection CloneDqrc(DataQueryResultCollection dqrc)
        {
            try {
                // The thread-local context tells serialization-aware types which direction is
                // running; it is reset in finally so later work on this thread is unaffected.
                SerializationContext.ThreadLocalValue = SerializationContext.Serializing;
                var ms = new MemoryStream();
                // The result is round-tripped through a stream so callers get copies and cannot
                // change entities held in the shared cache.
                SerializationFns.Save(dqrc, ms, false, null, true);
                // The stream must be rewound before Restore reads it back.
                ms.Position = 0;
                SerializationContext.ThreadLocalValue = SerializationContext.Deserializing;
                var dblock = (DataQueryResultCollection)SerializationFns.Restore(typeof(DataQueryResultCollection), ms, true, null, true);

                return dblock;
            }
            finally {
                SerializationContext.ThreadLocalValue = null;
            }
        }

    }
}
