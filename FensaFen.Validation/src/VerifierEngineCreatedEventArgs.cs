/*
 * Event data that carries the VerifierEngine passed in at construction and exposes it read-only.
 */
using System;

namespace FensaFen.Validation {

  public class VerifierEngineCreatedEventArgs : EventArgs {

    private VerifierEngine _verifierEngine;

    public VerifierEngineCreatedEventArgs(VerifierEngine verifierEngine) {
      _verifierEngine = verifierEngine;
    }

    public VerifierEngine VerifierEngine { 
      get { return _verifierEngine; }
    }
  }
}
