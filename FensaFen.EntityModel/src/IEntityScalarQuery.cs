using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Core functions and properties common to all scalar queries.
  /// </summary>
  public interface IEntityScalarQuery : IEntityQuery, ICloneable {

    /// <summary>
    /// Whether to return a null entity if no entity matches the query.
    /// </summary>
    Boolean ReturnNullEntity { get; set; }
  }
}
