/*
 * Exception raised about a verifier: it may carry the verifier involved and appends that
 * verifier's error text to its message, and the text survives serialization although the verifier
 * reference does not.
 */
using System;
using System.Runtime.Serialization;

namespace FensaFen.Validation {
  [Serializable]
  public class VerifierException : Exception {
    public VerifierException() : base() {
    }

    public VerifierException(String message) : base(message) {
    }

    public VerifierException(String message, Exception innerException) : base(message, innerException) {
    }

    public VerifierException(String message, Verifier verifier) : base(message) {
      _verifier = verifier;
    }

    public VerifierException(String message, Exception innerException, Verifier verifier) : base(message, innerException) {
      _verifier = verifier;
    }
    protected VerifierException(
      SerializationInfo info,
      StreamingContext context) : base(info, context) {
      _verifierErrorMessage = (string)info.GetValue("verifierErrorMessage", typeof(string));
    }

    public override void GetObjectData(
        SerializationInfo info,
        StreamingContext context) {

      base.GetObjectData(info, context);
      info.AddValue("verifierErrorMessage", VerifierErrorMessage);
    }

    
    /// <summary>
    /// With no verifier the text is empty and Message is the base message; otherwise "Failed" with
    /// verifier text "X" becomes "Failed Verifier: X".
    /// </summary>
    public override String Message { get { return (VerifierErrorMessage == String.Empty) ? base.Message : base.Message + " Verifier: " + VerifierErrorMessage; } }



    public Verifier Verifier { get { return _verifier; } }

    public String VerifierErrorMessage { 
      get {
        // Worked out once and cached; a verifier whose ErrorMessageInfo throws yields a fixed
        // placeholder instead of passing the failure on.
        if (_verifierErrorMessage == null) {
          if (_verifier == null) {
            _verifierErrorMessage = String.Empty;
          } else {
            try {
              _verifierErrorMessage = _verifier.ErrorMessageInfo.ToString();
            } catch {
              _verifierErrorMessage = "(Verifier.Description failed)";
            }
          }
        }
        return _verifierErrorMessage; 
      }
    }

    private Verifier _verifier;
    private String _verifierErrorMessage;

  }
}
