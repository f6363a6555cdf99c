namespace FensaFen.Util {
  /// <summary>
  /// Indicates Severity Of Validation Results.
  /// </summary>
  [System.Obsolete("Will be removed after 9/1/2007")]
  public enum ValidationSeverity {
    /// <summary> ValidationSeverity indicating error. </summary>
    Error,
    /// <summary> ValidationSeverity indicating simple warning. </summary>
    Warning,
    /// <summary> ValidationSeverity indicating simple info. </summary>
    Info,
    /// <summary> ValidationSeverity indicating NA type information. </summary>
    NA      
  };
}
