/*
 * Lets a verified object receive its results, list child objects to verify, and supply the
 * property names for a result.
 */
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.Validation {
  public interface INotifyVerifierResults {
    void HandleVerifierResults(IEnumerable<VerifierResult> results, VerifierExecutionModes executionMode);
    IEnumerable GetVerifiableChildren();
    IEnumerable<string> GetPropertyNames(VerifierResult verifierResult);
  }
}
