using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Thrown when an error occurs while saving changes to an EntityManager..
  /// </summary>
  [Serializable]
  public class EntityManagerSaveException : EntityServerException {

    #region Ctors and private members

    /// <summary>
    /// Constructs a new instance of this class.
    /// </summary>
    public EntityManagerSaveException() {}

    /// <summary>
    /// Constructs a new instance of this class and sets its <see cref="Exception.Message"/> property to
    /// the specified value.
    /// </summary>
    public EntityManagerSaveException(string pMessage)
      : base(pMessage) {}

    /// <summary>
    /// The message is read from innerException, so it must not be null.
    /// </summary>
    internal EntityManagerSaveException(Exception innerException)
      : this(innerException.Message, innerException, null) {}

    /// <summary>
    /// Constructs a new instance of this class and sets its <see cref="Exception.Message"/> and 
    /// <see cref="Exception.InnerException"/> properties to the specified values.
    /// </summary>
    public EntityManagerSaveException(string pMessage, Exception innerException)
      : this(pMessage, innerException, null) {}

    /// <summary>
    /// Constructs a new instance of this class and sets its <see cref="Exception.Message"/>, 
    /// <see cref="Exception.InnerException"/>, and <see cref="EntityManagerSaveException.EntitiesWithErrors"/>
    /// properties to the specified values.
    /// </summary>
    public EntityManagerSaveException(string pMessage, Exception innerException, IList<object> entitiesWithErrors)
      : base(pMessage,
        innerException != null && innerException is EntityServerException && innerException.InnerException != null
          ? innerException.InnerException
          : innerException, PersistenceOperation.Other, PersistenceFailure.Other) {
      // An EntityServerException that wraps another exception is unwrapped in the base call, so
      // the wrapped exception becomes InnerException. Its FailureType is still copied here, so the
      // failure kind is kept.
      var ex = innerException as EntityServerException;
      if (ex != null) FailureType = ex.FailureType;
      // Null is allowed. The getter then returns an empty list.
      EntitiesWithErrors = entitiesWithErrors;
    }

    /// <summary>
    /// Constructs a new instance of this class and sets its <see cref="Exception.Message"/>, 
    /// <see cref="PersistenceOperation"/>, and <see cref="PersistenceFailure"/> properties to the specified values.
    /// </summary>
    public EntityManagerSaveException(string pMessage,
      PersistenceOperation operationType = PersistenceOperation.Other,
      PersistenceFailure failureType = PersistenceFailure.Other)
      : base(pMessage, null, operationType, failureType) {
      // No entities here. The getter turns this null into an empty list on first read.
      EntitiesWithErrors = null;
    }

    #endregion

    #region Serialization routines

    /// <summary>The Serializable Constructor. </summary>
    protected EntityManagerSaveException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {}

    /// <summary>Called to create the object graph.</summary>
    /// <param name="pInfo"></param>
    /// <param name="pContext"></param>
    public override void GetObjectData(SerializationInfo pInfo, StreamingContext pContext) {
      // Only base state is written. EntitiesWithErrors is not part of the serialized data, so
      // after deserialization the getter yields an empty list.
      base.GetObjectData(pInfo, pContext);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Encapsulates, as a list of entities, any exceptions thrown as a result of an entity 
    /// failing validation or otherwise processing an entity operation.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If an error occurs during save processing that cannot be associated with a specific entity,
    /// for example a missing data table or a connection problem,
    /// FensaFen EntityModel will throw an EntityManagerSaveException.  If an entity or entities are
    /// identified as contributing to the error, those entities will be added to the EntitiesWithErrors 
    /// property.
    /// </para>
    /// </remarks>
    public IList<object> EntitiesWithErrors {
      get {
        // Created lazily so callers never see null. The list is kept, so items added through it
        // persist.
        if (_entitiesWithErrors == null) {
          _entitiesWithErrors = Enumerable.Empty<object>().ToList();
        }
        return _entitiesWithErrors;
      }
      internal set {
        _entitiesWithErrors = value;
      }
    } 
    #endregion

    #region Private Members

    private IList<object> _entitiesWithErrors;

    #endregion
  }
}
