using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;
using System.Runtime.Serialization;



namespace FensaFen.Validation {

  /// <summary>
  /// Represents a collection of verifiers.  Returned from calls to <see cref="VerifierEngine.GetVerifiers(System.Type)"/> and
  /// its overloads.
  /// </summary>
  [CollectionDataContract]
  public class VerifierCollection : List<Verifier> {

    /// <summary>
    /// Holds verifiers in insertion order, which is List order.
    /// </summary>
    public VerifierCollection() { }

    public VerifierCollection(IEnumerable<Verifier> verifiers) : base(verifiers) { }

  }
}
