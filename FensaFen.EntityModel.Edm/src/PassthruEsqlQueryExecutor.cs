/*
 * Runs pass-through Entity SQL queries. Execute creates a fresh executor for each call, binds the
 * data source key and refreshes the metadata map, then calls ObjectContext.CreateQuery<T> through
 * reflection with the query's Esql text and its parameters as ObjectParameters. T is the mapped
 * client CLR type when the element type is an entity; otherwise it is the element type itself,
 * after the client assembly's metadata is loaded. The query and its result type go to
 * ObjectQueryProcessor without a navigation set, so no Include paths are applied.
 */
using System.Data.Entity.Core.EntityClient;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Data.Entity.Core.Objects;
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Reflection;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel.Edm {
  [DefaultExport(typeof(IEntityQueryExecutor))]
  internal class PassthruEsqlQueryExecutor : IEntityQueryExecutor {
    public PassthruEsqlQueryExecutor() { }

    public void Initialize(CompositionContext compositionContext) {
    }

    public Func<IEntityQuery, bool> IsApplicable {
      get { return q => q is PassthruEsqlQuery; }
    }

    private const BindingFlags GetResultTypeBindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.ExactBinding;

    /// <summary>
    /// A new instance per call keeps EdmKey and the lazily created context separate for each
    /// execution.
    /// </summary>
    public DataQueryResultCollection Execute(IEntityQuery query, IDataSourceKey edmKey) {
      var extension = new PassthruEsqlQueryExecutor();
      return extension.ExecuteCore(query, edmKey);
    }

    private DataQueryResultCollection ExecuteCore(IEntityQuery query, IDataSourceKey edmKey) {

      EdmKey = (EdmKey)edmKey;
      EdmMetadataHelper.Instance.UpdateMapFor(EdmKey);

      var esqlQuery = (PassthruEsqlQuery)query;
      return ExecuteQuery(esqlQuery, edmKey);
    }

    private DataQueryResultCollection ExecuteQuery(PassthruEsqlQuery query, IDataSourceKey edmKey) {
      var context = new EFContext(Context, edmKey);
      try {

        if (query.CommandTimeout > 0) {
          Context.CommandTimeout = query.CommandTimeout;
        }

        Type clientClrType;

        // Entity element types are resolved through the metadata map. Any other type has the
        // client assembly loaded into the context's metadata workspace before CreateQuery<T> is
        // called with it.
        if (typeof(EntityAspect).IsAssignableFrom(query.ElementType) || typeof(IEntity).IsAssignableFrom(query.ElementType)) {
          var structuralInfo = EdmMetadataHelper.Instance.GetEntityInfoForClientClrType(query.ElementType, true);
          clientClrType = structuralInfo.ClientClrType;
        } else {
          clientClrType = query.ElementType;
          Context.MetadataWorkspace.LoadFromAssembly(EdmKey.ClientAssembly);
        }

        // The generic CreateQuery is closed over clientClrType at runtime, since T is known here
        // only as a Type value.
        var createQueryInfo = typeof(ObjectContext).GetMethod("CreateQuery");
        var createQueryGenericInfo = createQueryInfo.MakeGenericMethod(new[] {clientClrType});
        var esqlText = query.ParameterizedEsql;
        var objectParameters = ToObjectParameters(esqlText.Parameters);
        var objectQuery = (IQueryable)MemberInfoFns.FastMethodInvoke(Context, createQueryGenericInfo, esqlText.Esql, objectParameters);
        var resultTypeUsage = EdmQueryExecutor.GetResultTypeUsage(objectQuery);
        var shouldLogQueries = FensaFenConfig.Instance.Logging.ShouldLogSqlQueries || EdmKey.LogTraceString;
        var results = ObjectQueryProcessor.Instance.ProcessQuery(objectQuery, resultTypeUsage.EdmType, null, shouldLogQueries);
        return results;
      } finally {
       if (context != null) { context.Dispose(); }  // vital pattern in case of exception - else we may leave undisposed context
      }

    }

    
    
    /// <summary>
    /// Each QueryParameter becomes an ObjectParameter with the same name and value, in order, and
    /// the array fills CreateQuery's parameter list.
    /// </summary>
    private ObjectParameter[] ToObjectParameters(IEnumerable<QueryParameter> esqlParameters) {
      return esqlParameters.Select(p => new ObjectParameter(p.Name, p.Value)).ToArray();
    }

    /// <summary>
    /// Built from EdmKey on first access, so ExecuteCore must set EdmKey before anything reads
    /// this.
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

    private System.Data.Entity.Core.Objects.ObjectContext _context;
    private EdmKey EdmKey { get; set; }


  }
}
