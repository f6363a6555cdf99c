using System;
using log4net;

namespace FensaFen.Verification {
  /// <summary>
  ///   Result returned by each <see cref="Verifier">verifier</see> when verification is complete.
  /// </summary>
  [Serializable]
  [System.Diagnostics.DebuggerDisplay("{ResultCode}; {Description}; {Verifier.ApplicableType}")]
  public class VerifierResult {

    #region Fields

    /// <summary>
    /// Set once by the constructor; there is no setter, so a result's code cannot change after
    /// creation.
    /// </summary>
    private VerifierResultCode mCode;
    private string mDescription;
    private Verifier mVerifier;
    private VerifierContext mVerifierContext;
    private object mTargetInstance;
    private TriggerContext mTriggerContext;

    #endregion

    #region Properties

    /// <summary>
    /// Gets the result code for this verification result.
    /// </summary>
    /// <value>The result code.</value>
    public VerifierResultCode ResultCode {
      get { return this.mCode; }
    }

    /// <summary>
    /// Gets the verifier responsible for this result.
    /// </summary>
    /// <value>The verifier.</value>
    /// <remarks>
    /// The <see cref="VerifierMgr"/> will set this automatically.
    /// </remarks>
    public Verifier Verifier {
      // Assigned by VerifierMgr after the verifier returns, so a freshly constructed result has a
      // null verifier.
      get { return mVerifier; }
      internal set { mVerifier = value; }
    }

    /// <summary>
    /// Gets the verifier context.
    /// </summary>
    /// <value>The verifier context.</value>
    /// <remarks>
    /// The <see cref="VerifierMgr"/> will set this automatically.
    /// </remarks>
    public VerifierContext VerifierContext {
      get { return this.mVerifierContext; }
      internal set { this.mVerifierContext = value; }
    }

    /// <summary>
    /// Gets the trigger context.
    /// </summary>
    /// <value>The trigger context.</value>
    /// <remarks>
    /// The <see cref="VerifierMgr"/> will set this automatically.
    /// </remarks>
    public TriggerContext TriggerContext {
      get { return this.mTriggerContext; }
      internal set { this.mTriggerContext = value; }
    }

    /// <summary>
    /// Gets the target instance.
    /// </summary>
    /// <value>The target instance.</value>
    /// <remarks>
    /// The <see cref="VerifierMgr"/> will set this automatically.
    /// </remarks>
    public object TargetInstance {
      get { return this.mTargetInstance; }
      internal set { this.mTargetInstance = value; }
    }

    /// <summary>
    /// Gets the descriptive message describing this result.
    /// </summary>
    /// <value>The descriptive message.</value>
    /// <remarks>
    /// This message can be specified by Verifiers that 
    /// return a VerifierResult. If not specified, the Verifier <see cref="Verifier.Description">description</see> is typically used.
    /// </remarks>
    public string Description {
      get {
        // Both null and empty count as "not specified", so passing string.Empty also falls back to
        // the verifier's description.
        if (string.IsNullOrEmpty(this.mDescription)) {
          // Returns empty rather than null when no verifier is attached yet, so callers can
          // concatenate safely.
          return (this.mVerifier == null) ? string.Empty : this.mVerifier.Description;
        }
        else {
          return this.mDescription;
        }
      }
    }

    #endregion

    #region Code Queries

    /// <summary>
    /// Returns true if the result code implies that nothing is 'wrong'.
    /// </summary>
    public bool IsOk {
      // Relies on VerifierResultCode being ordered by severity: Ok, OkNotApplicable and OkWarning
      // all sort at or above Ok, so warnings count as ok.
      get { return ((int) this.mCode >= (int) VerifierResultCode.Ok); }
    }

    /// <summary>
    /// Returns true if the result code is some type of 'error'.
    /// </summary>
    public bool IsError {
      // Exact complement of IsOk: Error and ErrorInsufficientData are the only codes below Ok.
      get { return ((int) this.mCode < (int) VerifierResultCode.Ok); }
    }

    /// <summary>
    /// Returns true if the result code is a warning.
    /// </summary>
    public bool IsWarning {
      get { return this.mCode == VerifierResultCode.OkWarning; }
    }

    /// <summary>
    /// Returns true if the verifier returned a result code indicating that the verifier
    /// was not applicable for the criteria provided.
    /// </summary>
    public bool IsNotApplicable {
      get { return this.mCode == VerifierResultCode.OkNotApplicable; }
    }

    /// <summary>
    /// Returns true if the verifier returned a result code indicating that there
    /// were insufficient data to execute the verifier.
    /// </summary>
    /// <remarks>
    /// For example, a property may be null when a verifier was called to check a specific value.
    /// </remarks>
    public bool IsInsufficientData {
      // Insufficient data is an error code, so such results also report IsError true.
      get { return this.mCode == VerifierResultCode.ErrorInsufficientData; }
    }

    #endregion

    #region Ctors

    /// <summary>
    /// Initializes a new instance of the <see cref="VerifierResult"/> class.
    /// </summary>
    /// <param name="pOk">if set to <c>true</c> if the result is OK.</param>
    public VerifierResult(bool pOk)
      : this(pOk, null) {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="VerifierResult"/> class.
    /// </summary>
    /// <param name="pOk">True if verifier code result OK.</param>
    /// <param name="pDescription">The optional verifier description.</param>    
    public VerifierResult(bool pOk, string pDescription)
      : this(pOk ? VerifierResultCode.Ok : VerifierResultCode.Error, pDescription) {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VerifierResult"/> class.
    /// </summary>
    /// <param name="pCode">The verifier result code.</param>
    public VerifierResult(VerifierResultCode pCode)
      : this(pCode, null) {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="VerifierResult"/> class.
    /// </summary>
    /// <param name="pCode">The verifier result code.</param>
    /// <param name="pDescription">Description of the problem, or null if Verifier.Description should be used.</param>
    public VerifierResult(VerifierResultCode pCode, string pDescription)
    {
      // The code is stored as given, with no range check on the enum value.
      this.mCode = pCode;
      this.mDescription = pDescription;
    }

    #endregion

  }
}
