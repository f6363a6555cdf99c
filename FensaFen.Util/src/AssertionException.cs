using System;
using System.Runtime.Serialization;

namespace FensaFen.Util {
  /// <summary>
  /// The exception that is thrown when a fatal condition occurs in FensaFen software.
  /// </summary>
  [Serializable]
  public class AssertionException : FensaFenException {

    /// <summary>
    /// Initializes a new instance of the <see cref="AssertionException"/> class.
    /// </summary>
    public AssertionException() {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="AssertionException"/> class with a specified error message.
    /// </summary>
    /// <param name="pMessage">The message that describes the error.</param>
    public AssertionException(string pMessage)
      : base(pMessage) {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="AssertionException"/> class.
    /// </summary>
    /// <param name="pMessage">The message.</param>
    /// <param name="pException">The exception.</param>
    public AssertionException(string pMessage, Exception pException)
      : base(pMessage, pException) {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="AssertionException"/> class with a specified error message and formatted message arguments.
    /// </summary>
    /// <param name="pMessage">The message that describes the error.</param>
    /// <param name="pMessageArgs">The arguments used to format the message.</param>
    public AssertionException(string pMessage, params object[] pMessageArgs)
      : base(String.Format(pMessage, pMessageArgs)) {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="AssertionException"/> class with serialized data.
    /// </summary>
    /// <param name="pInfo">
    /// The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.
    /// </param>
    /// <param name="pContext">
    /// The <see cref="StreamingContext"/> that contains contextual information about the source or destination.
    /// </param>
    protected AssertionException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {
    }
  }
}
