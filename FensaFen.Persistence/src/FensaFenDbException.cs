using System;
using System.Data.Common;
using System.Runtime.Serialization;

namespace FensaFen.Persistence {

  /// <summary>
  /// Serializable stand-in for a database exception, keeping its type name and stack trace.
  /// </summary>
  [Serializable]
  public class FensaFenDbException : DbException {
    private string mExceptionName;
    private string mStackTrace;

    /// <summary>
    /// The name of the original exception type followed by the message.
    /// </summary>
    public override string Message {
      // For example, type "System.Data.SqlClient.SqlException" and message "Timeout" give
      // "System.Data.SqlClient.SqlException: Timeout".
      get { return mExceptionName + ": " + base.Message; }
    }

    /// <summary>
    /// The stack trace of the original exception.
    /// </summary>
    public override string StackTrace {
      // Returns the wrapped exception's trace, not the trace of where this exception was thrown.
      get { return mStackTrace; }
    }

    /// <summary>
    /// Constructor which takes a message and the original database exception.
    /// </summary>
    /// <param name="pMessage">The message.</param>
    /// <param name="pDbException">The original database exception.</param>
    public FensaFenDbException(string pMessage, Exception pDbException)
      : base(pMessage) {
      // pDbException must not be null. Only its strings are copied, so the original exception
      // object is never kept or serialized.
      Source = pDbException.Source;
      HelpLink = pDbException.HelpLink;
      mExceptionName = pDbException.GetType().FullName;
      mStackTrace = pDbException.StackTrace;
    }

    /// <summary>
    /// Deserialization constructor.
    /// </summary>
    protected FensaFenDbException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {
      // These keys must match the names written in GetObjectData.
      mExceptionName = (string)pInfo.GetValue("exceptionName", typeof(string));
      mStackTrace = (string)pInfo.GetValue("stackTrace", typeof(string));
    }

    /// <summary>
    /// Stores the exception name and stack trace for serialization.
    /// </summary>
    public override void GetObjectData(SerializationInfo pInfo, StreamingContext pContext) {
      base.GetObjectData(pInfo, pContext);
      pInfo.AddValue("exceptionName", mExceptionName);
      pInfo.AddValue("stackTrace", mStackTrace);
    }

    /// <summary>
    /// Indicates whether the given database exception can be serialized as it is.
    /// </summary>
    /// <param name="pDbException">The database exception.</param>
    /// <returns>True if the exception type is marked serializable and is not a SqlCeException.</returns>
    public static bool CanSerialize(Exception pDbException) {
      Type exceptionType = pDbException.GetType();
      // Matched by name suffix, so no reference to the assembly that defines the type is needed.
      if (exceptionType.Name.EndsWith("SqlCeException")) {
        return false;
      }
      // Only an attribute on the type itself counts, so a subclass without its own [Serializable]
      // returns false.
      object[] attributes = exceptionType.GetCustomAttributes(typeof(SerializableAttribute), false);
      return attributes != null && attributes.Length != 0;
    }
  }
}
