/*
 * Event data carrying a VerifierEngine, set once in the constructor and exposed read-only.
 */
using System;

namespace FensaFen.Validation {
  public class VerifierEngineCreatedEventArgs : EventArgs {
    public VerifierEngineCreatedEventArgs(VerifierEngine verifierEngine) {
      _verifierEngine = verifierEngine;
    }

    public VerifierEngine VerifierEngine {
      get { return _verifierEngine; }
    }
    private VerifierEngine _verifierEngine;

  }
}
