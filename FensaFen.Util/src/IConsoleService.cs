namespace FensaFen.Util {
  /// <summary>
  /// IConsoleService - interface which provides hooks for capturing control-type messages
  /// sent to the app.
  /// </summary>
  public interface IConsoleService {
    /// <summary>
    /// Holds the callback invoked for control-type messages sent to the app; it can be replaced
    /// through the setter.
    /// </summary>
    ConsoleHandlerDelegate ConsoleHandler { get; set; }
  }
}
