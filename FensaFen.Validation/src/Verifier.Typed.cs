using System.Resources;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// Creates a Verifier that is strongly typed.  Normally an IVerifierDelegate
  /// method defined on this interface is called instead of the IVerifier "Verify" method.
  /// </summary>
  /// <typeparam name="T">The strong type of the ItemToVerify.</typeparam>
  public abstract class Verifier<T> : Verifier where T : class {
    /// <summary>
    /// Receives an item already cast to T; the untyped overrides below throw before calling it when
    /// the cast fails.
    /// </summary>
    protected abstract VerifierResult VerifyTyped(T itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext);

    protected Verifier(VerifierArgs args) : base(args) {
    }

    /// <summary>
    /// Null counts as a type mismatch, because the as-cast yields null, and throws
    /// VerifierException.
    /// </summary>
    public override VerifierApplicability IsApplicable(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      var tItemToVerify = itemToVerify as T;
      if (tItemToVerify == null) {
        throw new VerifierException("itemToVerify is not of type " + typeof(T), this);
      }
      return IsApplicableTyped(tItemToVerify, triggerContext, verifierContext);
    }

    public override VerifierResult Verify(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      var tItemToVerify = itemToVerify as T;
      if (tItemToVerify == null) {
        throw new VerifierException("pItemToVerify is not of type " + typeof(T), this);
      }
      return VerifyTyped(tItemToVerify, triggerContext, verifierContext);
    }

    /// <summary>
    /// By default a typed verifier applies to every item of type T.
    /// </summary>
    protected virtual VerifierApplicability IsApplicableTyped(T itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      return VerifierApplicability.Yes;
    }
  }


    
  /// <summary>
  /// Defines a delegate based or generic Verifier that is strongly typed.  Normally an IVerifierDelegate
  /// method defined on this interface is called instead of the IVerifier "Verify" method.
  /// </summary>
  /// <typeparam name="T">The strong type of the "ItemToVerify".</typeparam>
  public class DelegateVerifier<T> : Verifier<T> where T : class {

    /// <summary>
    /// No applicability constraint is given, so this verifier always applies.
    /// </summary>
    public DelegateVerifier(string errorMessage, VerifierCondition<T> verifierCondition) :
      this(new DelegateVerifierArgs<T>(errorMessage, null, verifierCondition)) {
    }

    public DelegateVerifier(string errorMessage, ApplicabilityConstraint<T> applicabilityConstraint,  VerifierCondition<T> verifierCondition) : 
      this(new DelegateVerifierArgs<T>(errorMessage, applicabilityConstraint, verifierCondition)) { }


    /// <summary>
    /// Takes its base settings (sort value, tag, options, applicable type) from baseArgs; see the
    /// DelegateVerifierArgs copy constructor.
    /// </summary>
    public DelegateVerifier(VerifierArgs baseArgs, string errorMessage, ApplicabilityConstraint<T> applicabilityConstraint, VerifierCondition<T> verifierCondition) :
      this(new DelegateVerifierArgs<T>(baseArgs, errorMessage, applicabilityConstraint, verifierCondition)) {
    }

    public DelegateVerifier(DelegateVerifierArgs<T> args) : base(args) {
    }

    protected override VerifierApplicability IsApplicableTyped(T itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      var appConstraint = TypedVerifierArgs.ApplicabilityConstraint;
      if (appConstraint != null) {
        // When a constraint is set, it decides applicability; otherwise the verifier always
        // applies.
        return appConstraint(itemToVerify, triggerContext, verifierContext);
      } else {
        return VerifierApplicability.Yes;
      }
    }

    protected override VerifierResult VerifyTyped(T itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) { 
       var result =  TypedVerifierArgs.VerifierCondition(itemToVerify, triggerContext, verifierContext);
        return result;
    }

    public DelegateVerifierArgs<T> TypedVerifierArgs {
      // The cast holds because every constructor supplies a DelegateVerifierArgs<T>.
      get { return (DelegateVerifierArgs<T>) this.VerifierArgs; }
    }

  }
 
}
