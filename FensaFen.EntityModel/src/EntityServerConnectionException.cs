/*
 * Specializes EntityServerException for connection failures. All non-serialization constructors
 * funnel into the two-argument one, and GetObjectData simply defers to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  [Serializable]
  public class EntityServerConnectionException : EntityServerException {
    public EntityServerConnectionException() : this("Connection failure", null) { }

    public EntityServerConnectionException(string pMessage)
      : this(pMessage, null) { }

    public EntityServerConnectionException(string pMessage, Exception pInnerException)
      : base(pMessage, pInnerException) {
      // These assignments run after the base constructor, so they overwrite any failure or
      // operation type the base inferred from an inner exception.
      FailureType = PersistenceFailure.Connection;
      OperationType = PersistenceOperation.Connect;
    }

    protected EntityServerConnectionException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {
    }

    public override void GetObjectData(SerializationInfo pInfo, StreamingContext pContext) {
      base.GetObjectData(pInfo, pContext);
    }

  }
}
