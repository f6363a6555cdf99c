using System;

namespace FensaFen.Validation {
  /// <summary>
  /// Indicates under what circumstances a <see cref="Verifier"/> should be executed.
  /// </summary>
  [Flags]
  public enum VerifierSetterOptions {
    /// <summary>
    /// Never execute this verifier, either before or after any property set.
    /// </summary>
    None = 0,
    /// <summary>
    /// Execute this verifier, whenever a property is about to to be set to a new value..
    /// </summary>
    BeforeSet = 1,
    /// <summary>
    /// Execute this verifier, whenever a property has been set to a new value..
    /// </summary>
    AfterSet = 2,
    /// <summary>
    /// Execute this verifier, both before and after any property set.
    /// </summary>
    Both = BeforeSet | AfterSet
  }
}
