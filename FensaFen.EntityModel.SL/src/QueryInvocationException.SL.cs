using System;
using System.Security.Permissions;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The exception that is thrown when query inversion fails.
  /// </summary>
  public class QueryInversionServerException : EntityServerException {
    public QueryInversionServerException() : base() {
    }
    public QueryInversionServerException(String pMessage) : base(pMessage) {
    }
    /// <summary>
    /// Only this overload sets the operation and failure kinds, both to Other.
    /// </summary>
    public QueryInversionServerException(String pMessage, Exception pInnerException) : base(pMessage, pInnerException, PersistenceOperation.Other, PersistenceFailure.Other) {
    }
  }
}
