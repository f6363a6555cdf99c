/*
 * Declares a composable query executor, initialized with a composition context, whose IsApplicable
 * predicate selects the queries it runs against a data source key.
 */
using System;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Executes queries against a data source.
  /// </summary>
  [InterfaceExport(typeof(IEntityQueryExecutor))]
  public interface IEntityQueryExecutor {
    void Initialize(CompositionContext compositionContext);
    Func<IEntityQuery, bool> IsApplicable { get; }
    DataQueryResultCollection Execute(IEntityQuery query, IDataSourceKey dsKey);
  }
}
