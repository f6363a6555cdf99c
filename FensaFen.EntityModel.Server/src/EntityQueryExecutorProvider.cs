using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// Manages the available set of IEntityQueryExecutor instances. The executors are discovered through composition,
  /// and additional executors can be added to this set.
  /// </summary>
  public class EntityQueryExecutorProvider {
    private List<IEntityQueryExecutor> Executors { get; set; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="compositionContext">The context to use when resolving the IEntityQueryExecutors</param>
    public EntityQueryExecutorProvider( CompositionContext compositionContext) {
      // Each composed executor is initialized with the same context before it becomes selectable.
      var executors = CompositionHost.Instance.GetNewExportedInstances<IEntityQueryExecutor>(true, compositionContext);
      executors.ForEach(e => e.Initialize(compositionContext));
      Executors = new List<IEntityQueryExecutor>(executors);

      // A missing executor is only traced, not thrown; GetExecutor then returns null until one is
      // added.
      if (executors.Count() == 0) {
        TraceFns.WriteLine("Error - no IEntityQueryExecutor implementation found - check that " +
          "FensaFen.EntityModel.Edm is present in the bin/exe folder or the GAC.");
      }
    }

    /// <summary>
    /// Add an additional IEntityQueryExecutor.
    /// </summary>
    /// <param name="executor"></param>
    public void AddExecutor(IEntityQueryExecutor executor) {
      // Executors added here are not passed to Initialize by this class. They sit after the
      // composed ones, so they are chosen only for queries no earlier executor accepts.
      Executors.Add(executor);
    }

    /// <summary>
    /// Gets the proper IEntityQueryExecutor
    /// </summary>
    /// <param name="query">The query for which to get the executor</param>
    /// <returns></returns>
    public IEntityQueryExecutor GetExecutor(IEntityQuery query) {
      // The first executor that accepts the query wins, so list order decides between overlapping
      // executors. Null when none applies.
      var executor = Executors.FirstOrDefault(e => e.IsApplicable(query));
      return executor;
    }

  }

}
