using System;

namespace FensaFen.Core {

  /// <summary>
  /// Base FensaFen Exception class
  /// </summary>
  public class FensaFenException : Exception {
    /// <summary>
    /// Construct an FensaFenException instance with an empty message
    /// </summary>
    public FensaFenException() : base() { }

    /// <summary>
    /// Construct an FensaFenException instance with a supplied message string
    /// </summary>
    public FensaFenException(String pMessage)
      : base(pMessage) { }

    /// <summary>
    /// Construct an FensaFenException instance with a supplied message string and sprintf values for message formatting
    /// </summary>
    public FensaFenException(String pMessage, params Object[] pMessageArgs)
      : base(String.Format(pMessage, pMessageArgs)) { }

    /// <summary>
    /// Construct an FensaFenException instance with a supplied message and inner Exception instance
    /// </summary>
    public FensaFenException(String pMessage, Exception pInnerException)
      : base(pMessage, pInnerException) { }
  }

  /// <summary>
  /// Exception thrown by an asserting function
  /// </summary>
  public class AssertionException : FensaFenException {
    /// <summary>
    /// Construct a AssertionException instance with an empty message
    /// </summary>
    public AssertionException() : base() {}

    /// <summary>
    /// Construct a AssertionException instance with a supplied message string
    /// </summary>
    public AssertionException(String pMessage) : base(pMessage) {}

    /// <summary>
    /// Construct a AssertionException instance with a supplied message and associated inner exception
    /// </summary>
    public AssertionException(String pMessage, Exception pException) : base(pMessage, pException) {}

    /// <summary>
    /// Construct an AssertionException instance with a supplied message string and sprintf values for message formatting
    /// </summary>
    public AssertionException(String pMessage, params Object[] pMessageArgs) : base(String.Format(pMessage, pMessageArgs)) { }
  }
}
