/*
 * Signature of a check given the item, a separate value and context, returning a VerifierResult.
 */
namespace FensaFen.Validation {

  public delegate VerifierResult ValueVerifierCondition<T>(T itemToVerify, object valueToVerify, VerifierContext verifierContext);
}
