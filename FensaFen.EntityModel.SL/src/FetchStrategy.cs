namespace FensaFen.EntityModel {
  /// <summary>
  /// Enumerates the types of query fetch strategies that may be
  /// specified for a given query.
  /// </summary>
  public enum FetchStrategy {
    /// <summary>
    /// Query only the local cache/hold area for any entities that match this query.
    /// </summary>
    CacheOnly,
    /// <summary>
    /// Query only the underlying data source, and combine all results with any entities
    /// already in the cache by  runinng a merging operation along the way.
    /// </summary>
    DataSourceOnly,
    /// <summary>
    /// Query only the underlying data source, and combine all results with ALL entities
    /// already in the cache by running a merging operation along the way, then selects
    /// from the combined set any those entities that match  this query. 
    /// Entity Queries are executed against the data sources rather than against the
    /// in-memory cache.
    /// </summary>
    DataSourceThenCache,
    /// <summary>
    /// Entity Queries are executed against both the data sources and also against the
    /// in-memory cache.
    /// </summary>
    Optimized,
    /// <summary>
    /// Performs a full execution against both the data source and in-cache.  
    /// Late evaluation.  This means that cached results set typically only reflects what
    /// the datasource has returned in the 'Execute' step.  But by the time the Result
    /// object in the finder (EntityQueryFinder) is accessed we will still 'query' against the results
    /// of that query in the cache - so sorts and aggregates of groupings are consistent.
    /// </summary>
    DataSourceAndCache
    
  }
}
