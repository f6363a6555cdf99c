namespace FensaFen.Persistence
{
  using System;
  using System.Runtime.Serialization;

  /// <summary>
  /// Exception thrown when an error is encountered with identity insert.
  /// </summary>
  [Serializable]
  public class PersistenceIdentityInsertException : PersistenceServerException
  {

    #region ctors

    /// <summary>
    /// Private, so no other code can create this exception without a message. Outside this class,
    /// instances come only from the public constructors, which take a message and optionally an
    /// inner exception, or from the protected deserialization constructor, which derived types and
    /// the serializer use when rebuilding the exception across process boundaries.
    /// </summary>
    private PersistenceIdentityInsertException() {}

    /// <summary>
    /// Constructs a new instance of the <see cref="FensaFen.Persistence.PersistenceIdentityInsertException"/> that contains a specified 
    /// <see cref="System.Exception.Message"/>.
    /// </summary>
    /// <param name="pMessage">The <see cref="System.Exception.Message"/> represented by this <see cref="FensaFen.Persistence.PersistenceIdentityInsertException"/>.</param>
    public PersistenceIdentityInsertException(string pMessage) : base(pMessage) { }

    /// <summary>
    /// Constructs a new instance of the <see cref="FensaFen.Persistence.PersistenceIdentityInsertException"/> that contains a specified 
    /// <see cref="System.Exception.Message"/> and InnerException.
    /// </summary>
    /// <param name="pMessage">The <see cref="System.Exception.Message"/> represented by this <see cref="FensaFen.Persistence.PersistenceIdentityInsertException"/>.</param>
    /// <param name="pInnerException">The <see cref="System.Exception.InnerException"/> represented by this <see cref="FensaFen.Persistence.PersistenceIdentityInsertException"/>.</param>
    public PersistenceIdentityInsertException(string pMessage, System.Exception pInnerException) : base(pMessage, pInnerException) { }

    /// <summary>
    /// Deserializes a PersistenceIdentityInsertException.
    /// </summary>
    /// <param name="pInfo">The information necessary for deserialization.</param>
    /// <param name="pContext">The context for the deserialization.</param>
    protected PersistenceIdentityInsertException(System.Runtime.Serialization.SerializationInfo pInfo, System.Runtime.Serialization.StreamingContext pContext) : base(pInfo, pContext) { }

    #endregion
  }
}
