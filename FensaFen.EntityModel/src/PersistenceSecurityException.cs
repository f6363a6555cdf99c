using System;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Specifc type of <see cref="EntityServerException"/> thrown when the user 
  /// does not have enough security privilages to persist the Entities.
  /// </summary>
  [Serializable]
  public class PersistenceSecurityException : EntityServerException {

    #region Constructors, Destructors, and Finalizers

    /// <summary>
    /// The parameterless constructor is private, so outside code must supply a message. The params
    /// overload passes the message to string.Format, so literal braces in it must be doubled.
    /// </summary>
    private PersistenceSecurityException() {}

    /// <summary>
    /// Creates a new PersistenceSecurityException to indicate a security exception during data
    /// persistence.
    /// </summary>
    public PersistenceSecurityException(string message)
      : base(message) {}


    /// <summary>
    /// Creates a new PersistenceSecurityException to indicate a security exception during data
    /// persistence.
    /// </summary>
    public PersistenceSecurityException(string message, params object[] messageArgs) 
    : base(string.Format(message, messageArgs)) {}

    /// <summary>
    /// Creates a new PersistenceSecurityException to indicate a security exception during data
    /// persistence.
    /// </summary>
    protected PersistenceSecurityException(SerializationInfo info, StreamingContext context)
      : base(info, context) {}
    #endregion
  }
}
