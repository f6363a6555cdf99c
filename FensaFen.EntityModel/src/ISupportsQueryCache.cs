namespace FensaFen.EntityModel {

  /// <summary>
  /// If a class supports QueryCache.
  /// </summary>
  public interface ISupportsQueryCache {

    /// <summary>
    /// Whether this entity belongs to an entity set managed by a <see cref="QueryCache"/>.
    /// </summary>
    /// <param name="queryCache">The <see cref="QueryCache"/> to test for entity set membership.</param>
    bool InQueryCache(QueryCache queryCache);

    /// <summary>
    /// Adds this entity to an entity set managed by a <see cref="QueryCache"/>.
    /// </summary>
    void AddToQueryCache(QueryCache queryCache);
  }
}
