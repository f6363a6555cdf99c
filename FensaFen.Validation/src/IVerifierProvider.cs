using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using FensaFen.Core.Composition;

namespace FensaFen.Validation {

  /// <summary>
  /// Contract for a ValidationRule provider
  /// </summary>
  [InterfaceExport(typeof(IVerifierProvider))]
  public interface IVerifierProvider {
    /// <summary>
    /// Provides validation rules for a given type.
    /// </summary>
    /// <returns>IEnumerable&lt;IVerifier&gt;</returns>
    IEnumerable<Verifier> GetVerifiers(Object verifierProviderContext);
  }

}
