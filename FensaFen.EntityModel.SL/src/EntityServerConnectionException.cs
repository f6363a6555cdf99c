using System;
using FensaFen.EntityModel;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Exception used on the client to report connection errors
  /// with <see cref="FensaFen.EntityModel.EntityServer"/>.
  /// </summary>
  public class EntityServerConnectionException : EntityServerException {
    /// <summary>
    /// Basic ctor for Connection Exception
    /// </summary>
    public EntityServerConnectionException()
      : this("Connection failure", null) {
    }

    /// <summary>
    /// Ctor that takes a message
    /// </summary>
    public EntityServerConnectionException(string pMessage)
      : this(pMessage, null) {
    }

    /// <summary>
    /// Ctor that takes a message and an inner exception
    /// </summary>
    public EntityServerConnectionException(string pMessage, Exception pInnerException)
      : base(pMessage, pInnerException, PersistenceOperation.Other, PersistenceFailure.Other) {
      // Set after the base constructor so a connection failure is reported even when the inner
      // exception would classify differently.
      FailureType = PersistenceFailure.Connection;
      OperationType = PersistenceOperation.Connect;
    }
  }
}
