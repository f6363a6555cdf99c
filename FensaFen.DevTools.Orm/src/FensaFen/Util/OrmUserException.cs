using System;
using System.Runtime.Serialization;

namespace FensaFen.Util {
  /// <summary>
  /// Represents exceptions that are a result of client code errors instead of implementation errors
  /// inside the DevForce Orm Tools.
  /// </summary>
  [Serializable]
  public class OrmUserException : FensaFenException {
    /// <summary>
    /// Construct a new, empty instance of the UserException class.
    /// </summary>
    public OrmUserException() {}

    /// <summary>
    /// Construct a new instance of the UserException class with the specified message.
    /// </summary>
    /// <param name="pMessage">The message of this exception.</param>
    public OrmUserException(string pMessage) : base(pMessage) {}

    /// <summary>
    /// Construct a new instance of the UserException class with the specified message.
    /// </summary>
    /// <param name="pMessage">The message of this exception.</param>
    /// <param name="pMessageArgs">The arguments used to format the message</param>
    public OrmUserException(string pMessage, params object[] pMessageArgs) : base(string.Format(pMessage, pMessageArgs)) {}

    /// <summary>
    /// Construct a new instance of the <see cref="UserException"/> class with the specified message.
    /// </summary>
    /// <param name="pInnerException">The inner exception that caused this UserException.</param>
    /// <param name="pMessage">The message of this exception.</param>
    public OrmUserException(Exception pInnerException, string pMessage) : base(pMessage, pInnerException) {}

    /// <summary>
    /// Construct a new instance of the <see cref="UserException"/> class with the specified 
    /// message and arguments.
    /// </summary>
    /// <param name="pInnerException">The inner exception that caused this UserException.</param>
    /// <param name="pMessage">The message of this exception.</param>
    /// <param name="pMessageArgs">Arguments used to format the message.</param>
    public OrmUserException(Exception pInnerException, string pMessage, params object[] pMessageArgs) : base(string.Format(pMessage, pMessageArgs), pInnerException) {}

    /// <summary>
    /// Construct a new instance of the <see cref="UserException"/> class with the specified <see cref="SerializationInfo"/>
    /// and <see cref="T:System.Runtime.Serialization.StreamingContext"/>.
    /// </summary>
    /// <param name="pInfo">The SerializationInfo that holds the serialized object data.</param>
    /// <param name="pContext">The StreamingContext that contains contextual information about the source or destination.</param>
    protected OrmUserException(SerializationInfo pInfo, StreamingContext pContext) : base(pInfo, pContext) {}
  }
}
