namespace FensaFen.EntityModel.Edm.Metadata {
  using System;
  using System.Collections.Generic;
  using FensaFen.Core;

  /// <summary>
  /// Represents the valid concurrency modes for a given property or entity.
  /// </summary>
  /// <remarks>
  /// Values: None, Fixed
  /// </remarks>
  public class ConcurrencyMode : EnumClass {

    /// <summary>
    /// The name is both the parse key and the description, for example "Fixed".
    /// </summary>
    protected ConcurrencyMode(String name)
      : base(name, name) {
    }

    public static IEnumerable<ConcurrencyMode> GetInstances() {
      return EnumClass.GetInstances<ConcurrencyMode>();
    }

    public static ConcurrencyMode Fixed = new ConcurrencyMode("Fixed");
    public static ConcurrencyMode None = new ConcurrencyMode("None");
  }
}
