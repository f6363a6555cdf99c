using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Classification of a query.
  /// </summary>
  [Flags]
  public enum QueryClassification {

    /// <summary>
    /// The query results cannot be merged.
    /// </summary>
    NotMergeable = 0,

    /// <summary>
    /// The query results can be merged.
    /// </summary>
    Mergeable = 1,

    /// <summary>
    /// The query can be held in the query cache.
    /// </summary>
    QueryCacheable = 2,

    /// <summary>
    /// Indicates if ghosts should be created during the query.
    /// </summary>
    Ghostable = 4
  }
}
