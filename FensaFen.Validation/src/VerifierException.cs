/*
 * Exception for verifier failures that can carry the Verifier involved and appends that verifier's
 * error text to the message.
 */
using System;

namespace FensaFen.Validation {

  public class VerifierException : Exception {

    public VerifierException() 
      : base() {
    }
 
    public VerifierException(string message)
     : base(message) {
    }

    public VerifierException(string message, Exception innerException)
      : base(message, innerException) {
    }

    public VerifierException(string message, Verifier verifier)
      : base(message) {
      _verifier = verifier;
    }
 
    public VerifierException(string message, Exception innerException, Verifier verifier)
      : base(message, innerException) {
      _verifier = verifier;
    }

    public Verifier Verifier {
      get { return _verifier; }
    }

    public string VerifierErrorMessage{
      get {
        // The text is worked out once and cached; null means not yet computed, and an empty string
        // means there is no verifier.
        if (_verifierErrorMessage == null){
          if (_verifier == null) {
            _verifierErrorMessage = string.Empty;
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

    public override string Message {
      get{
        // An empty verifier text leaves the base message alone; 'Bad value' with verifier text
        // 'Required' gives 'Bad value Verifier: Required'.
        if (VerifierErrorMessage == string.Empty) {
          return base.Message;
        } else {
          return base.Message + " Verifier: " + VerifierErrorMessage;
        }
      }
    }

    private Verifier _verifier;
    private string _verifierErrorMessage;
  }

}
