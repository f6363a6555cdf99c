using System.Collections;
using System.Collections.Generic;

namespace FensaFen.Validation {

  /// <summary>
  /// Implemented by objects that subscribe to being able to handle the results of verifier execution.
  /// </summary>
  public interface INotifyVerifierResults {

    /// <summary>
    /// The execution mode tells the handler which kind of run produced the results.
    /// </summary>
    void HandleVerifierResults(IEnumerable<VerifierResult> results, VerifierExecutionModes executionMode);


    /// <summary>
    /// Children returned here are presumably verified along with the parent instance.
    /// </summary>
    IEnumerable GetVerifiableChildren();

    /// <summary>
    /// Returns a collection of property names affected by the passed in results.
    /// </summary>
    /// <param name="verifierResult"></param>
    /// <returns></returns>
    IEnumerable<string> GetPropertyNames(VerifierResult verifierResult);

  }
}
