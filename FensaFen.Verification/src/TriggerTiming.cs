using System;

namespace FensaFen.Verification {
  /// <summary>
  /// Identifies when a verifier trigger should be invoked.
  /// </summary>
  /// <seealso cref="KnownVerifiers.AddTriggerItem(Type, TriggerItem)"/>
  public enum TriggerTiming {
    /// <summary>
    /// Execute after the value is set.
    /// </summary>
    Postset,
    /// <summary>
    /// Execute before the value is set.
    /// </summary>
    Preset
  }
}
