/*
 * Exception that carries a collection of verifier results; with several results its message joins
 * only the error messages, one per line, while the collection keeps every result it was given,
 * warnings included.
 */
using System;
using System.Collections.Generic;
using FensaFen.Core;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.Validation {
  [Serializable]
  public class VerifierResultException : Exception {
    public VerifierResultException(VerifierResult verifierResult) : base(verifierResult.Message) {
      _verifierResultCollection = new VerifierResultCollection();
      _verifierResultCollection.Add(verifierResult);
    }

    public VerifierResultException(IEnumerable<VerifierResult> verifierResults) :
      base(verifierResults.Where(vr => vr.IsError).Select(vr => vr.Message).ToAggregateString("\n"))
      {
      _verifierResultCollection = new VerifierResultCollection(verifierResults);
    }

    protected VerifierResultException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    public VerifierResultCollection VerifierResults { 
      get {
        // A deserialized instance has no collection, so an empty one is created on demand and this
        // never returns null.
        if (_verifierResultCollection == null) {
          _verifierResultCollection = new VerifierResultCollection();
        }
        return _verifierResultCollection; 
      }
    }
    private VerifierResultCollection _verifierResultCollection;

  }
}
