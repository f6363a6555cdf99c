/*
 * Runs a StoredProcQuery against an Entity Framework ObjectContext created from the request's
 * EdmKey, and packages the returned rows and output parameter values as a
 * DataQueryResultCollection. Execute hands each request to a fresh executor. ExecuteCore records
 * the key and refreshes its metadata map, then ExecuteQuery lazily creates the context from that
 * key, picks an ExecuteFunction overload by reflection, invokes it and feeds the materialized list
 * to ObjectQueryProcessor. Parameter values the call writes back are copied onto the query's own
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.EntityModel.Edm {

  using Core.Composition;
  using Core.Reflection;

  [DefaultExport(typeof(IEntityQueryExecutor))]
  internal class StoredProcQueryExecutor : IEntityQueryExecutor {
    #region Fields

    private ObjectContext _context;

    #endregion

    #region Public Members

    /// <summary>
    /// Initializes the instance of the service after construction.
    /// </summary>
    /// <param name="compositionContext">Composition context provides access to import/composition  functionality</param>
    public void Initialize(CompositionContext compositionContext) {
      // For future use.
    }

    /// <summary>
    /// Routes only StoredProcQuery instances to this executor.
    /// </summary>
    public Func<IEntityQuery, Boolean> IsApplicable {
      get { return q => q is StoredProcQuery; }
    }
    #endregion

    private ObjectContext Context {
      get {
        // The context is created on first use from EdmKey, so EdmKey must be assigned first, as
        // ExecuteCore does.
        if (_context == null) {
          _context = EdmKey.CreateContext();
        }
        return _context;
      }
    }

    private System.Data.Entity.Core.EntityClient.EntityConnection Connection {
      get { return (System.Data.Entity.Core.EntityClient.EntityConnection)Context.Connection; }
    }

    private EdmKey EdmKey { get; set; }

    public DataQueryResultCollection Execute(IEntityQuery query, IDataSourceKey edmKey) {
      // Create new instances of Executor and ObjectContext because multiple threads can be
      // sending batch requests.
      var queryExector = new StoredProcQueryExecutor();
      return queryExector.ExecuteCore(query, edmKey);
    }

    private DataQueryResultCollection ExecuteCore(IEntityQuery query, IDataSourceKey edmKey) {
      // The cast throws InvalidCastException if the key is not an EdmKey.
      EdmKey = (EdmKey)edmKey;
      EdmMetadataHelper.Instance.UpdateMapFor(EdmKey);


      var storedProcQuery = (StoredProcQuery)query;
      var result = ExecuteQuery(storedProcQuery, edmKey);
      return result;
    }

    private DataQueryResultCollection ExecuteQuery(StoredProcQuery query, IDataSourceKey edmKey) {
      using (new EFContext(Context, edmKey)) {
        // A zero or negative value leaves the context's existing timeout in place.
        if (query.CommandTimeout > 0) {
          Context.CommandTimeout = query.CommandTimeout;
        }

        // First, find the method to call.
        var esi = EdmMetadataHelper.Instance.GetEntityInfoForClientClrType(query.ElementType, false);
        // Known entity types map to their client CLR type, and anything else uses the query's
        // element type; a null element type means a call with no result set.
        Type returnType = (esi != null) ? esi.ClientClrType : query.ElementType;
        if (returnType == null) returnType = typeof(void);
        var methods = TypeFns.FindMethods(typeof(ObjectContext), "ExecuteFunction",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
            typeof(string), typeof(ObjectParameter[]));

        MethodInfo mi;
        // ObjectContext has a non-generic ExecuteFunction that returns an affected-row count and a
        // generic one that returns ObjectResult<T>, both taking a name and an ObjectParameter
        // array, so genericity decides between them.
        if (returnType == typeof(void)) {
          mi = methods.First(m => !m.IsGenericMethod);
        } else {
          var m2 = methods.First(m => m.IsGenericMethod);
          mi = m2.MakeGenericMethod(new[] { returnType });
        }

        var objectParameters = ToObjectParameters(query.Parameters);
        dynamic result;
        try {
          // The thread-local marker is set only for the duration of the call and is cleared in
          // finally, even when the call throws.
          SerializationContext.ThreadLocalValue = SerializationContext.Materializing;
          result = Context.FastMethodInvoke(mi, new object[] { query.ProcedureName, objectParameters });
        } finally {
          SerializationContext.ThreadLocalValue = null;
        }


        DataQueryResultCollection dataQueryResultCollection;
        if (returnType != typeof(void)) {
          // ToList reads the ObjectResult fully while the EFContext scope is still open; the
          // element type is taken from the result's own type.
          dynamic list = Enumerable.ToList(result);
          dataQueryResultCollection = ObjectQueryProcessor.Instance.ProcessResults(list,
            TypeFns.GetElementType(result.GetType()), null, null);
        } else {
          dataQueryResultCollection = new DataQueryResultCollection(null);
        }

        // This runs after the list is built; values are matched by name and written into the same
        // QueryParameter objects, so the query's parameters change in place.
        var queryParameters = ProcessQueryParameters(query.Parameters, objectParameters);
        if (queryParameters.Any()) {
          dataQueryResultCollection.QueryParameters = queryParameters;
        }

        return dataQueryResultCollection;
      }
    }

    private List<QueryParameter> ProcessQueryParameters(List<QueryParameter> queryParameters, ObjectParameter[] objectParameters) {
      queryParameters.ForEach(qp =>
      {
        var oParam = objectParameters.FirstOrDefault(o => o.Name == qp.Name);
        if (oParam != null) {
          qp.Value = oParam.Value;
        }
      });

      return queryParameters;
    }
    private ObjectParameter[] ToObjectParameters(IEnumerable<QueryParameter> esqlParameters) {
      // Create Array of System.Data.Entity.Core.Objects.ObjectParameter
      return esqlParameters.Select(p => p.Value == null
                                          ? new ObjectParameter(p.Name, p.ParameterType)
                                          : new ObjectParameter(p.Name, p.Value)).ToArray();
    }
  }
}
