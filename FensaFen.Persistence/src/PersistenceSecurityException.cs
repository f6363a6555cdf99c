using System;
using System.Runtime.Serialization;

namespace FensaFen.Persistence {

  /// <summary>
  /// Exception thrown on the server when an unauthorized operation occurs.
  /// </summary>
  [Serializable()]
  public class PersistenceSecurityException : PersistenceServerException {

    /// <summary>
    /// Hidden so every instance carries a message. Callers use the message constructors, and
    /// deserialization goes through the protected constructor, which restores the message from the
    /// SerializationInfo rather than leaving it empty.
    /// </summary>
    private PersistenceSecurityException() {
    }

    /// <summary>
    /// Instantiate a PersistenceSecurityException with a message.
    /// </summary>
    /// <param name="pMessage">Message for the exception.</param>
    public PersistenceSecurityException(string pMessage)
    : base(pMessage) {
    }

    /// <summary>
    /// Instantiate a PersistenceSecurityException with a message and message arguments.
    /// </summary>
    /// <param name="pMessage">Message for the exception.</param>
    /// <param name="pMessageArgs">Optional message arguments.</param>
    public PersistenceSecurityException(string pMessage, params object[] pMessageArgs)
    : base(String.Format(pMessage, pMessageArgs)) {
    }

    /// <summary>
    /// Deserialization constructor.
    /// </summary>
    /// <param name="pInfo"></param>
    /// <param name="pContext"></param>
    protected PersistenceSecurityException(SerializationInfo pInfo, StreamingContext pContext) 
    : base(pInfo, pContext) {
    }
  }
}
