namespace FensaFen.EntityModel {
  /// <summary>
  /// Thrown when a save or delete operation exceeds the permissions of the current EntityManager.
  /// </summary>
  public class PersistenceSecurityException : EntityServerException {

    /// <summary>
    /// Callers must give a message. The args overload runs string.Format, so literal braces must be
    /// doubled. A call with just a string binds to the plain overload.
    /// </summary>
    private PersistenceSecurityException() { }

    /// <summary>
    /// Construct a new PersistenceSecurityException with a specified message.
    /// </summary>
    /// <param name="message"></param>
    public PersistenceSecurityException(string message) : base(message) { }

    /// <summary>
    /// Construct a new PersistenceSecurityException with a format string and message args.
    /// </summary>
    /// <param name="message"></param>
    /// <param name="messageArgs"></param>
    public PersistenceSecurityException(string message, params object[] messageArgs)
      : base(string.Format(message, messageArgs)) { }

  }
}
