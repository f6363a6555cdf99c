using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Enumerates the derived classifications possessed by an EntityQuery.
  /// </summary>
  [Flags]
  public enum QueryClassification {
  /// <summary>Queries will be merged into the cache as a safety measure.</summary>
    NotMergeable = 0, 
  /// <summary>Queries are mergeable.</summary>
    Mergeable = 1, 
  /// <summary>Queries are mergeable and possess a QueryCacheOption</summary>
    QueryCacheable = 2,
  /// <summary>Queries are mergeable and possess a QueryCacheOption of Ghostable</summary>
    Ghostable = 4
  }

}
