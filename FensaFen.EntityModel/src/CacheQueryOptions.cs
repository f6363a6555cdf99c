using System;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// How a query executed against the entity cache compares values, so that it can match what the
  /// data source would return: the <see cref="StringComparison"/> used for string equality and
  /// string methods, and the <see cref="GuidOrdering"/> used to sort Guids.
  /// </summary>
  [DataContract]
  public class CacheQueryOptions {

    /// <summary>
    /// Case-insensitive string comparison and SQL Server Guid ordering, as a SQL Server database
    /// with its default collation behaves.
    /// </summary>
    public static readonly CacheQueryOptions Default = new CacheQueryOptions(StringComparison.OrdinalIgnoreCase, GuidOrdering.SqlServer);

    /// <summary>
    /// Creates a set of options.
    /// </summary>
    public CacheQueryOptions(StringComparison stringComparison, GuidOrdering guidOrdering) {
      StringComparison = stringComparison;
      GuidOrdering = guidOrdering;
    }

    /// <summary>
    /// The comparison used for string equality, StartsWith, EndsWith and Contains.
    /// </summary>
    [DataMember]
    public StringComparison StringComparison { get; private set; }

    /// <summary>
    /// The order of Guids in OrderBy and ThenBy.
    /// </summary>
    [DataMember]
    public GuidOrdering GuidOrdering { get; private set; }

    public override bool Equals(object obj) {
      var other = obj as CacheQueryOptions;
      if (other == null) return false;
      return StringComparison == other.StringComparison && GuidOrdering == other.GuidOrdering;
    }

    public override int GetHashCode() {
      return StringComparison.GetHashCode() ^ (GuidOrdering.GetHashCode() << 8);
    }
  }
}
