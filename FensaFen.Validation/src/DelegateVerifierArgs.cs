/*
 * Carries the settings for a verifier over type T that runs on delegates: an optional
 * applicability constraint and a required verification condition, stored alongside the inherited
 * VerifierArgs settings. The first constructor fixes ApplicableType to typeof(T). The copy
 * constructor repeats the base copy and carries both delegates. The third sets new delegates and a
 * message on top of settings copied from any VerifierArgs.
 */
using System;
using System.Runtime.Serialization;

namespace FensaFen.Validation {
  /// <summary>
  /// Creates a verifier whose ApplicableType is type T and whose logic to determine
  /// applicability and errors is defined in a delegate.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  [DataContract]
  public class DelegateVerifierArgs<T> : VerifierArgs {

    public DelegateVerifierArgs(string errorMessage, ApplicabilityConstraint<T> applicabilityConstraint, VerifierCondition<T> verifierCondition) {
      ApplicableType = typeof(T);

      // Only the condition is checked; a null applicability constraint is stored as given.
      if (verifierCondition == null) {
        throw new ArgumentNullException("verifierCondition");
      }
      ApplicabilityConstraint = applicabilityConstraint;
      VerifierCondition = verifierCondition;
      ErrorMessageInfo.ErrorMessage = errorMessage;
    }

    public DelegateVerifierArgs(DelegateVerifierArgs<T> args) : base(args) {
      ApplicableType = args.ApplicableType;
      ApplicabilityConstraint = args.ApplicabilityConstraint;
      VerifierCondition = args.VerifierCondition;
    }

    public DelegateVerifierArgs(VerifierArgs args, string errorMessage, ApplicabilityConstraint<T> applicabilityConstraint, VerifierCondition<T> verifierCondition) : base(args) {
      ApplicabilityConstraint = applicabilityConstraint;
      VerifierCondition = verifierCondition;
      ErrorMessageInfo.ErrorMessage = errorMessage;
    }

    [DataMember]
    public ApplicabilityConstraint<T> ApplicabilityConstraint { get; private set; }

    [DataMember]
    public VerifierCondition<T> VerifierCondition { get; private set; }

  }
}
