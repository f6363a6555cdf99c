namespace FensaFen.Persistence {
  using System;

  using System.Runtime.Serialization;

  /// <summary>
  /// An exception that is raised by the PersistenceManager when SaveMode.NoSaveOnSaveException is specfied.
  /// </summary>
  /// <seealso cref="PersistenceManager.SaveChanges(SaveOptions pSaveOptions)" />
  /// <seealso cref="PersistenceManager.SaveChanges(SaveOptions pSaveOptions, bool pThrowOnSaveError)" />
  [Serializable]
  public class PersistenceManagerSaveException : PersistenceServerException {
    private SaveResult mSaveResult;

    /// <summary>
    /// Return the SaveResult associated with the PersistenceManagerSaveException.
    /// </summary>
    public SaveResult SaveResult {
      get { return this.mSaveResult; }
    }

    /// <summary>
    /// Default constructor.
    /// </summary>
    public PersistenceManagerSaveException() {
    }

    /// <summary>
    /// Construct a <c>PersistenceManagerException</c> with the contextual message and inner exception.
    /// </summary>
    /// <param name="pMessage">The context of this exception</param>
    /// <param name="pSaveResult">The associated SaveResult</param>
    public PersistenceManagerSaveException(string pMessage, SaveResult pSaveResult)
      : base(pMessage) {

      // This chains to the message-only base constructor, which does not classify the failure, so
      // FailureType stays Other for this overload.
      mSaveResult = pSaveResult;
    }

    /// <summary>
    /// Construct a <c>PersistenceManagerException</c> with the contextual message.
    /// </summary>
    /// <param name="pMessage">The context of this exception</param>
    /// <param name="pInnerException">The exception associated with the failure that occurred</param>
    /// <param name="pSaveResult">The associated SaveResult</param>
    public PersistenceManagerSaveException(string pMessage, Exception pInnerException, SaveResult pSaveResult)
      : base(pMessage, pInnerException) {

      // Only the overload with an inner exception gets its FailureType set from the
      // inner-exception chain.
      mSaveResult = pSaveResult;
    }


    /// <summary>
    /// Construct a <c>PersistenceManagerException</c> from the serialization info. This
    /// constructor is called during remote serializtion operations.
    /// </summary>
    /// <param name="pInfo">Serialization info for this object</param>
    /// <param name="pContext">Serialization contextual information</param>
    protected PersistenceManagerSaveException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {

      // The "saveResult" name must match the one GetObjectData writes. If the two names differ,
      // deserializing a remoted exception fails.
      mSaveResult = (SaveResult)pInfo.GetValue("saveResult", typeof(SaveResult));
    }

    /// <summary>
    /// Return the serialization information about this object.
    /// </summary>
    /// <param name="pInfo">Serialization info for this object</param>
    /// <param name="pContext">Serialization contextual information</param>
    public override void GetObjectData(SerializationInfo pInfo, StreamingContext pContext) {
      base.GetObjectData(pInfo, pContext);
      // The base data is written first. SaveResult must itself be serializable for this exception
      // to cross a remoting boundary.
      pInfo.AddValue("saveResult", this.mSaveResult);
    }
  }
}
