using System;
using System.Runtime.Serialization;

namespace FensaFen.Verification {

  /// <summary>
  /// Exception used to indicate that a <see cref="Verifier"/> failed.
  /// </summary>
  /// <remarks>
  /// This class is most often used as the InnerException in a thrown VerifierResultException.
  /// <note type="tip"/>  We suggest you use the <see cref="VerifierResultException"/> in the underlying framework
  /// so that it can manage the set of VerifierResults.
  /// </remarks>
  [Serializable]
  public class VerifierException : Exception {

    #region Fields

    /// <summary>
    /// Set only by the constructors that take a verifier; stays null after deserialization, since
    /// only the description is serialized.
    /// </summary>
    private Verifier mVerifier;
    /// <summary>
    /// Filled lazily by VerifierDescription or restored from serialized data, so the text reflects
    /// the verifier at first access.
    /// </summary>
    private string mVerifierDescription;

    #endregion

    #region Ctors

    /// <summary>
    ///   Initializes a new instance of the <b>VerifierException</b> class with default properties.
    /// </summary>
    public VerifierException()
      : base() {
    }

    /// <summary>
    ///   Initializes a new instance of the <b>VerifierException</b> class with a specified error message.
    /// </summary>
    /// <param name="pMessage">A <b>String</b> message describing the error that occurred. 
    /// </param>
    public VerifierException(string pMessage)
      : base(pMessage) {
    }

    /// <summary>
    ///   Initializes a new instance of the <b>VerifierException</b> class with a specified error message and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="pMessage">A <b>String</b> message describing the error that occurred. 
    /// </param>
    /// <param name="pInnerException">The inner exception</param>
    public VerifierException(string pMessage, Exception pInnerException)
      : base(pMessage, pInnerException) {
    }

    /// <summary>
    ///  Initializes a new instance of the <see cref="VerifierException"/> class with the specified parameters.
    /// </summary>
    /// <param name="pMessage">A <b>String</b> message describing the error that occurred.</param>
    /// <param name="pVerifier">The verifier.</param>
    public VerifierException(string pMessage, Verifier pVerifier)
      : base(pMessage) {
      this.mVerifier = pVerifier;
    }

    /// <summary>
    ///   Initializes a new instance of the <see cref="VerifierException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
    /// </summary>
    /// <param name="pMessage">A <b>String</b> message describing the error that occurred. 
    /// </param>
    /// <param name="pInnerException">The inner exception</param>
    /// <param name="pVerifier">The verifier.</param>
    public VerifierException(string pMessage, Exception pInnerException, Verifier pVerifier)
      : base(pMessage, pInnerException) {
      this.mVerifier = pVerifier;
    }

    #endregion

    #region Protected Ctor

    /// <summary>
    ///   Initializes a new instance of the <see cref="VerifierException" /> class with serialized data.
    /// </summary>
    /// <param name="pInfo">The <see cref="SerializationInfo" /> containing the data needed to serialize the object</param>
    /// <param name="pContext">The <see cref="StreamingContext" /> containing the source and destination of the serialized stream.</param>
    protected VerifierException(SerializationInfo pInfo, StreamingContext pContext)
      : base(pInfo, pContext) {

      // Restores only the description; the verifier reference is not carried across serialization.
      this.mVerifierDescription = (string) pInfo.GetValue("verifierDescription", typeof (string));
    }

    #endregion

    #region Properties

    /// <summary>
    /// Retrieves a message describing this exception.
    /// </summary>
    /// <value>A message describing this exception.</value>
    /// <seealso cref="Exception.Message" />
    public override string Message {
      get {
        // An empty description means no verifier was supplied, so the base message is returned
        // unchanged rather than with a dangling " Verifier: " suffix.
        if (this.VerifierDescription == string.Empty)
          return base.Message;
        else
          return base.Message + " Verifier: " + this.VerifierDescription;
      }
    }

    /// <summary>
    ///   Gets the <see cref="Verifier"/> that caused this exception.
    /// </summary>
    /// <value>The verifier.</value>
    public Verifier Verifier {
      get { return this.mVerifier; }
    }

    /// <summary>
    ///   Gets the <see cref="Verifier.Description"/> of the 'bad' <see cref="Verifier"/>.
    /// </summary>
    /// <remarks>
    ///   This property returns the description being used by the verifier at the time
    ///   this exception is created.
    /// </remarks>
    /// <value>The verifier description.</value>
    /// <seealso cref="Verifier.Description"/> 
    /// <seealso cref="P:Verifier"/> 
    public string VerifierDescription {
      get {
        // Caching means the description is read at most once; later changes to the verifier's
        // description do not alter this exception's message.
        if (this.mVerifierDescription == null) {
          if (this.mVerifier == null)
            this.mVerifierDescription = string.Empty;
          else {
            // A faulty verifier description must not throw while an exception message is being
            // built or serialized, so failures become a fixed placeholder.
            try {
              this.mVerifierDescription = this.mVerifier.Description;
            } catch {
              this.mVerifierDescription = "(Verifier.Description failed)";
            }
          }
        }
        return this.mVerifierDescription;
      }
    }

    #endregion

    #region Methods

    /// <summary>
    ///   Sets the SerializationInfo with information about the 
    ///   <see cref="VerifierException"/>.
    /// </summary>
    /// <param name="pInfo">The <see cref="SerializationInfo"/> object into which the serialization information will be placed.</param>
    /// <param name="pContext">The contextual <see cref="StreamingContext"/> for the serialization operation.</param>
    public override void GetObjectData(SerializationInfo pInfo, StreamingContext pContext) {
      base.GetObjectData(pInfo, pContext);
      // Reading through the property forces the lazy lookup, so the serialized value is never null
      // even if Message was never accessed.
      pInfo.AddValue("verifierDescription", this.VerifierDescription);
    }

    #endregion
  }
}
