using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Core functions and properties common to all queries.
  /// </summary>
  public interface IEntityQuery : ICloneable {

    /// <summary>
    /// The most specialized type derived from <see cref="IQueryable"/> that could be returned by the query.
    /// </summary>
    Type QueryableType { get; }

    /// <summary>
    /// The atomic type of the query (i.e. the type contained by the <see cref="IQueryable"/> being returned).
    /// </summary>
    Type ElementType { get; }

    /// <summary>
    /// These settings affect whether the query will check the cache for matching entities, and whether the query will result in entities being loaded into the cache.
    /// </summary>
    QueryStrategy QueryStrategy { get; set; }

    /// <summary>
    /// The <see cref="EntityManager"/> that will materialize entities returned by the query.
    /// </summary>
    EntityManager EntityManager { get; set; }

    /// <summary>
    /// The command timeout.
    /// </summary>
    int CommandTimeout { get; set; }

    /// <summary>
    /// Returns an entity finder for the query in the context of an <see cref="EntityManager"/>.
    /// </summary>
    IEntityFinder CreateFinder(EntityManager manager);

    /// <summary>
    /// Tag to be associated with this query.
    /// </summary>
    Object Tag { get; set; }
  }
}
