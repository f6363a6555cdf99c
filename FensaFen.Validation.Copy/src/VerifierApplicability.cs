/*
 * Pairs an applicability code with error message info; ApplicabilityConstraint delegates return it
 * to say whether a verifier should run, and the shared Yes, InsufficientData and No instances
 * carry an empty message.
 */
namespace FensaFen.Validation {
  
  public class VerifierApplicability {

    /// <summary>
    /// The string form wraps the message in a new VerifierErrorMessageInfo; the other overload
    /// keeps the one it is given.
    /// </summary>
    public VerifierApplicability(VerifierApplicabilityCode code, string message) {
      _code = code;
      _errorMessageInfo = new VerifierErrorMessageInfo(message);
    }

    public VerifierApplicability(VerifierApplicabilityCode code, VerifierErrorMessageInfo errorMessageInfo) {
      _code = code;
      _errorMessageInfo = errorMessageInfo;
    }

    public VerifierApplicabilityCode Code {
      get { return _code; }

    }
    public VerifierErrorMessageInfo ErrorMessageInfo {
      get { return _errorMessageInfo; }
    }

    public static VerifierApplicability Yes = new VerifierApplicability(VerifierApplicabilityCode.Yes, string.Empty);
    public static VerifierApplicability InsufficientData = new VerifierApplicability(VerifierApplicabilityCode.InsufficientData, string.Empty);
    public static VerifierApplicability No = new VerifierApplicability(VerifierApplicabilityCode.No, string.Empty);
    
    private VerifierApplicabilityCode _code;
    private VerifierErrorMessageInfo _errorMessageInfo;
  }

}
