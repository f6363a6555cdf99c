using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;
using System.Linq.Expressions;
using System.ServiceModel;
using System.ComponentModel.Composition.Hosting;

using FensaFen.Core.Composition;
using FensaFen.Core.Reflection;
using FensaFen.Validation;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// Server-side view of an entity server: the WCF contract plus the resolver, query provider,
  /// verifier and composition context that save and fetch code reads.
  /// </summary>
  interface IEntityServer : IEntityServerContract, IEntityServerHelper, IEntityServerSync {

    /// <summary>
    /// Returns a description of the supported model.
    /// </summary>
    DataSourceResolver DataSourceResolver { get; }
    /// <summary>
    /// Provider for queries implemented through POCO domains.
    /// </summary>
    EntityQueryExecutorProvider QueryExecutorProvider { get; }

    VerifierEngine ConcurrentVerifierEngine { get; }

    /// <summary>
    /// Passed when composing per-server parts such as save executors and adapters.
    /// </summary>
    CompositionContext CompositionContext { get; }
  }
}
