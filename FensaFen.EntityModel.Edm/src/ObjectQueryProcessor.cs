#pragma warning disable 168

namespace FensaFen.EntityModel.Edm {
  using FensaFen.Core;
  using FensaFen.Core.Reflection;
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Data.Common;
  using System.Data.Entity.Core.Metadata.Edm;
  using System.Data.Entity.Core.Objects;
  using System.Linq;
  
  internal class ObjectQueryProcessor {

    static readonly ObjectQueryProcessor _instance;

    static ObjectQueryProcessor() {
      _instance = new ObjectQueryProcessor();
    }

    // private to enforce Singleton behavior
    private ObjectQueryProcessor() {
    }

    public static ObjectQueryProcessor Instance {
      get {
        return _instance;
      }
    }

    /// <summary>
    /// The serialization state is set to Materializing only while the query is enumerated, and the
    /// finally block always clears it, even on failure.
    /// </summary>
    public DataQueryResultCollection ProcessQuery(IQueryable objectQuery, EdmType edmType, NavigationSet navSet, bool shouldLogSql) {

      if (shouldLogSql) { WriteGeneratedSql(objectQuery); }
      
      IEnumerable result = null;
      Type elementType;
      try {
        SerializationContext.ThreadLocalValue = SerializationContext.Materializing;
        // The dynamic call binds GetType to the runtime query object, whose element type is passed
        // on for result processing.
        elementType = TypeFns.GetElementType(((dynamic)objectQuery).GetType());

        try {
          // Enumerable.ToList is bound at runtime to the query's element type, which executes the
          // query against the database.
          result = Enumerable.ToList((dynamic)objectQuery);
        } catch (System.NullReferenceException ex) {
          // This might be caused by an exception that is thrown when the Value property of a System.Data.SqlTypes structure is set to null; 
          // can occur where a Nullable column is created within a query or union.
          throw new EntityServerException("Unable to iterate over query results. This might be caused by an exception that is thrown when the Value property of a System.Data.SqlTypes structure is set to null", ex, PersistenceOperation.Query, PersistenceFailure.Concurrency);
        }
      } finally {
        SerializationContext.ThreadLocalValue = null;
      }
      return ProcessResults(result, elementType, navSet, null);
    }

    public DataQueryResultCollection ProcessResults(Object result, Type elementType, NavigationSet navSet, QueryInfo queryInfo) {
      var materializer = new QueryResultProcessor();

      // A null navigation set yields a null navigation context.
      var navContext = (navSet == null) ? null : navSet.ToNavigationContext();
      var dataBlock = materializer.Process(result, elementType, navContext, true);

      var queryResult = new DataQueryResultCollection(new DataQueryResult(dataBlock), queryInfo);
      return queryResult;
    }
    
    #region diagnostics

    // WriteGeneratedSql gets the executed SQL from the SQL generation layer of the EDM. This
    // allows the developer to better understand the current processing and to see the SQL
    // queries that are actually being sent to the backend database for execution.
    //
    // This function keys off of the .ToTraceString method of ObjectQuery/IQueryable<T> and
    // will emit the generated SQL to the trace output.
    internal static void WriteGeneratedSql(IQueryable query) {
      try {
        var trMeth = query.GetType().GetMethod("ToTraceString");
        var fetch = (string)MemberInfoFns.FastMethodInvoke(query, trMeth);
        TraceFns.WriteLine(fetch);
      } catch {
      }
    }
    #endregion

  }
}
#pragma warning restore 168
