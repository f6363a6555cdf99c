using System;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Determines how related entities are loaded.
  /// </summary>
  public enum EntityReferenceLoadStrategy {
    /// <summary>
    /// Load when first accessed
    /// </summary>
    Lazy,
    /// <summary>
    /// Do not load
    /// </summary>
    DoNotLoad,
    /// <summary>
    /// Load
    /// </summary>
    Load,
  }
}
