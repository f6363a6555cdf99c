namespace FensaFen.Validation
{
  /// <summary>
  /// Indicates whether a given verifier is applicable to a given
  /// entity's state.
  /// </summary>
  public class VerifierApplicability  {

    /// <summary>
    /// Fully applicable.
    /// </summary>
    public static VerifierApplicability Yes = new VerifierApplicability(VerifierApplicabilityCode.Yes, string.Empty);

    /// <summary>
    /// Not Applicable due to insufficient data provided.
    /// </summary>
    public static VerifierApplicability InsufficientData = new VerifierApplicability(VerifierApplicabilityCode.InsufficientData, string.Empty);

    /// <summary>
    /// Not useful at the current time.
    /// </summary>
    public static VerifierApplicability No = new VerifierApplicability(VerifierApplicabilityCode.No, string.Empty);

    /// <summary>
    /// Shared static instances carry an empty message and are used for the common cases.
    /// </summary>
    VerifierApplicabilityCode   _code;
    VerifierErrorMessageInfo    _errorMessageInfo;

    public VerifierApplicability(VerifierApplicabilityCode code, string message) {
                                                           
        _code = code;
        // Wraps a plain message in message info.
        _errorMessageInfo = new VerifierErrorMessageInfo(message);
      }

    public VerifierApplicability(VerifierApplicabilityCode code, VerifierErrorMessageInfo errorMessageInfo) {

      this._code = code;
      this._errorMessageInfo = errorMessageInfo;
    }

    /// <summary>
    /// The <see cref="VerifierApplicabilityCode"/> for this verifier result.
    /// </summary>
    public VerifierApplicabilityCode Code {
      get { return _code; }
    }

    /// <summary>
    /// <see cref="VerifierErrorMessageInfo"/> for this result.
    /// </summary>
    public VerifierErrorMessageInfo ErrorMessageInfo {
      get { return _errorMessageInfo; }
    }

  }

}
