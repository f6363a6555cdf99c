using System;

namespace FensaFen.Validation {
  /// <summary>
  /// Used to determine when a value should be available relative to its setter
  /// </summary>
  [Flags]
  public enum VerifierSetterOptions {
    /// <summary>
    /// Neither before or after - the value will never be available
    /// </summary>
    None = 0,
    /// <summary>
    /// The value is available just before the set is performed
    /// </summary>
    BeforeSet = 1,
    /// <summary>
    /// The value is available just after the set is performed
    /// </summary>
    AfterSet = 2,
    /// <summary>
    /// The value is available before and after the set is performed BUT set will not be performed if verification fails.
    /// </summary>
    Both = BeforeSet | AfterSet,
  }

}
