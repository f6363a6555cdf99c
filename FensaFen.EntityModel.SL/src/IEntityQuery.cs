using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// A query that returns entities or other data.
  /// </summary>
  public interface IEntityQuery : FensaFen.Core.ICloneable {
    /// <summary>
    /// The same members StoredProcQuery implements.
    /// </summary>
    Type QueryableType { get; }
    Type ElementType { get; }
    QueryStrategy QueryStrategy { get; set; }
    EntityManager EntityManager { get; set; }
    int CommandTimeout { get; set; }
    IEntityFinder CreateFinder(EntityManager manager);
    object Tag { get; set; }
  }

  /// <summary>
  /// Serializable stand-in for a query.
  /// </summary>
  public interface IEntityQuerySurrogate {
    /// <summary>
    /// Rebuilds the query after deserialization.
    /// </summary>
    IEntityQuery ToIEntityQuery();
  }
}
