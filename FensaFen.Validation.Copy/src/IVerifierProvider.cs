using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using FensaFen.Core.Composition;

namespace FensaFen.Validation {
  /// <summary>
  /// Provider of Verifiers and their associated TriggerItems
  /// Must be stateless
  /// </summary>
  [InterfaceExport(typeof(IVerifierProvider))]
  public interface IVerifierProvider {

    IEnumerable<Verifier> GetVerifiers(Object verifierProviderContext);
  }
}
