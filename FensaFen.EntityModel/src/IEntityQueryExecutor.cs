using System;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
    /// <summary>
    /// Contract to be implemented by entity query executors.
    /// </summary>
    /// <seealso cref="CompositionContext"/>
    [InterfaceExport(typeof(IEntityQueryExecutor))]
    public interface IEntityQueryExecutor {
        /// <summary>
        /// Called when executor is loaded.
        /// </summary>
        /// <param name="compositionContext">The <see cref="CompositionContext"/> of this executor.</param>
        void Initialize(CompositionContext compositionContext);

        /// <summary>
        /// Predicate function to return true if this instance can execute a query.
        /// </summary>
        Func<IEntityQuery, Boolean> IsApplicable { get; }

        /// <summary>
        /// Execute a query against the data source specified by a data source key.
        /// </summary>
        /// <param name="query">The <see cref="IEntityQuery"/> to execute.</param>
        /// <param name="dsKey">The data source key for the designated target data source.</param>
        DataQueryResultCollection Execute(IEntityQuery query, IDataSourceKey dsKey);
    }


}
