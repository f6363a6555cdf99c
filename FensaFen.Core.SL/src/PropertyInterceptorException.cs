using System;

namespace FensaFen.Core
{
  /// <summary>
  /// Exception thrown when a property interceptor action cannot be constructed.
  /// </summary>
  public class PropertyInterceptorException : FensaFenException {
    /// <summary>
    /// Parameterless constructor for the PropertyInterceptorException.
    /// </summary>
    public PropertyInterceptorException() {
    }
    /// <summary>
    /// Constructor for the PropertyInterceptorException with a message only.
    /// </summary>
    public PropertyInterceptorException(String pMessage)
      : base(pMessage) {
    }
    /// <summary>
    /// Constructor for the PropertyInterceptorException with a message and inner exception.
    /// </summary>
    public PropertyInterceptorException(String pMessage, Exception pException)
      : base(pMessage, pException) {
    }

    /// <summary>
    /// Constructor for the PropertyInterceptorException with a formatted message.
    /// </summary>
    public PropertyInterceptorException(String pMessage, params Object[] pMessageArgs)
      : base(String.Format(pMessage, pMessageArgs)) {
    }
  }
}
