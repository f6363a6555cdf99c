namespace FensaFen.Validation {
  /// <summary>
  /// Enumerates the two possible validation timings.
  /// </summary>
  public enum TriggerTiming {
    /// <summary>
    /// The value has been set by the setter but has not yet been verified.
    /// </summary>
    AfterSet,
    /// <summary>
    /// The value has been handed to the setter but has not yet been set. If verification fails the set will not occur.
    /// </summary>
    BeforeSet
  }
}
