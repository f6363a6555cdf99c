using System;

namespace FensaFen.Validation {
  /// <summary>
  /// Delegate that determines if a <see cref="Verifier"/> should be applied as 
  /// a function of the type (T) of instance being verified.
  /// </summary>
  /// <typeparam name="T">The type of instance being verified</typeparam>
  /// <param name="itemToVerify">The instance being verified</param>
  /// <param name="triggerContext">The TriggerContext containing the trigger that led to this call.</param>
  /// <param name="verifierContext">The Verifier Context</param>
  /// <returns>The VerifierApplicability of the current Verifier</returns>
  public delegate VerifierApplicability ApplicabilityConstraint<T>(T itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext);

}
