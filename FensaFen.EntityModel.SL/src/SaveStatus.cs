namespace FensaFen.EntityModel {
  /// <summary>
  /// Enumerates possible outcomes of a save operation.
  /// </summary>
  public enum SaveStatus {
  /// <summary>Unknown.</summary>
    Incomplete,
  /// <summary>Save completed successfully, but did nothing due to an empty changeset.</summary>
    NoOperation,
  /// <summary>Save was cancelled.</summary>
    Cancelled,
  /// <summary>A save exception was handled by the user.</summary>
    ExceptionHandled,
  /// <summary>Save completed without any exceptions.</summary>
    Normal
  }

}
