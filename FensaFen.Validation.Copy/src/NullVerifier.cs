/*
 * Verifies nothing: Verify ignores its inputs and always returns OkNotApplicable with its error
 * message info, whose message the public constructor sets, making it non-default.
 */
namespace FensaFen.Validation
{
  /// <summary>
  /// A NullVerifier always passes
  /// </summary>
  class NullVerifier : Verifier {
    public NullVerifier(string errorMessage) : base(new VerifierArgs()) {
      this.ErrorMessageInfo.ErrorMessage = errorMessage;
    }
    protected NullVerifier(VerifierArgs args) : base(args) {
    }
    public override VerifierResult Verify(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      return new VerifierResult(VerifierResultCode.OkNotApplicable, this.ErrorMessageInfo);
    }
  }
}
