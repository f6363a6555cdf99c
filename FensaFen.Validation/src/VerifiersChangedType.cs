/*
 * Kinds of change reported through VerifiersChangedEventArgs, numbered from 1.
 */
namespace FensaFen.Validation {
  public enum VerifiersChangedType {
    VerifierAdded = 1,
    VerifierRemoved = 2,
    TriggerAdded = 3,
    TriggerRemoved = 4,
  }

}
