/*
 * A plain list of verifiers, marked as a collection data contract so it serializes as a list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FensaFen.Validation {
  [CollectionDataContract]
  public class VerifierCollection : List<Verifier> {
    public VerifierCollection() {
    }

    public VerifierCollection(IEnumerable<Verifier> verifiers)
      : base(verifiers) {
    }

  }
}
