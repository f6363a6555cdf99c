namespace FensaFen.Core {
  /// <summary>
  /// Starts at 1; 0 is not a named direction.
  /// </summary>
  public enum PropertyDirection {
    Get = 1,
    Set = 2,
    // The names the entity properties use for the same two directions.
    Output = Get,
    Input = Set,
  }

}
