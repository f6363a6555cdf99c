using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The exception thrown by a DevForce save of change.
  /// </summary>
  public class EntityManagerSaveException : EntityServerException
  {
    /// <summary>
    /// Default constructor
    /// </summary>
    public EntityManagerSaveException() { }
    /// <summary>
    /// Constructor for an error informing the user of a server instance error.
    /// </summary>
    /// <param name="pMessage">Message for the client. This is not the instance the error occurred on.</param>
    public EntityManagerSaveException(string pMessage) : base(pMessage) { }

    /// <summary>
    /// innerException must not be null, because its Message is read first. The cast selects the
    /// overload that takes the entity list.
    /// </summary>
    internal EntityManagerSaveException(Exception innerException)
      : this(innerException.Message, innerException, (IList<object>) null) {
    }

    /// <summary>
    /// Constructor for an error informing the user of a server instance error.
    /// </summary>
    /// <param name="pMessage">Message for the client. This is not the instance the error occurred on.</param>
    /// <param name="innerException"></param>
    public EntityManagerSaveException(string pMessage, Exception innerException) 
      : this(pMessage, innerException, null) { 
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="pMessage"></param>
    /// <param name="innerException"></param>
    /// <param name="entitiesWithErrors"></param>
    public EntityManagerSaveException(string pMessage, Exception innerException, IList<object> entitiesWithErrors)
      : base(
        pMessage, innerException is EntityServerException && innerException.InnerException != null ? innerException.InnerException : innerException,
        PersistenceOperation.Other, PersistenceFailure.Other) {
      // The base call unwraps one EntityServerException level, passing that exception's own inner
      // exception as InnerException. FailureType is still taken from the wrapper, replacing the
      // Other passed to base.
      if (innerException is EntityServerException) {
        FailureType = ((EntityServerException)innerException).FailureType;
      }
      EntitiesWithErrors = entitiesWithErrors;
    }

    /// <summary>Constructor.</summary>
    /// <param name="pMessage">A string that describes the exception.</param>
    public EntityManagerSaveException(String pMessage, PersistenceOperation operationType = 
      PersistenceOperation.Other, PersistenceFailure failureType = PersistenceFailure.Other) 
      :base(pMessage,null, operationType, failureType) {
      // Left null on purpose; the getter turns it into an empty list.
      EntitiesWithErrors = null;
      }

    /// <summary>
    /// For <see cref="Entity" />-based EntityManaqers, if there are errors on a save, this property
    /// will contain a list of the entities with errors.
    /// </summary>
    public IList<object> EntitiesWithErrors {
      // Never returns null. A null list is replaced once by an empty list that is kept, so items
      // added to it persist.
      get {
        if (_entitiesWithErrors == null) {
          _entitiesWithErrors = Enumerable.Empty<object>().ToList();
        }
        return _entitiesWithErrors;
      }
      internal set {
        _entitiesWithErrors = value;
      }
    } IList<object> _entitiesWithErrors;
  }

}
