namespace FensaFen.Validation {
  /// <summary>
  /// Enumeration indicating when a verifier is triggered
  /// </summary>
  public enum TriggerTiming {
    /// <summary>
    /// If occurs after any changes to the trigger's associated property
    /// </summary>
    AfterSet = 0,
    /// <summary>
    /// If occurs before any changes to the trigger's associated property
    /// </summary>
    BeforeSet = 1
  }

}
