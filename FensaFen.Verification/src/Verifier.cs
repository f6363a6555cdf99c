using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using FensaFen.Util;

namespace FensaFen.Verification {
  /// <summary>
  /// The base of every verifier: a rule for one applicable type, run by a <see cref="VerifierEngine"/>
  /// on an instance (and on the trigger members it is registered for).
  /// </summary>
  public abstract class Verifier : IComparable<Verifier> {

    protected Verifier(VerifierArgs pArgs) {
      if (pArgs == null) throw new ArgumentNullException("pArgs");
      if (pArgs.Verifier != null) throw new VerifierException("VerifierArgs may not be shared between verifiers");
      mVerifierArgs = pArgs;
      mVerifierArgs.Verifier = this;
    }

    /// <summary>The engine this verifier was added to; null before.</summary>
    public VerifierEngine VerifierEngine {
      get { return mVerifierEngine; }
      internal set { mVerifierEngine = value; }
    }

    public VerifierArgs VerifierArgs { get { return mVerifierArgs; } }

    public Type ApplicableType { get { return mVerifierArgs.ApplicableType; } }

    /// <summary>What the rule checks, for messages.</summary>
    public virtual string Description { get { return GetType().Name; } }

    /// <summary>When the engine runs this verifier (on the instance, before and/or after a member is set).</summary>
    public VerifierExecutionModes ExecutionModes {
      get { return mVerifierArgs.ExecutionModes; }
      set { mVerifierArgs.ExecutionModes = value; }
    }

    /// <summary>The order among the verifiers of a batch (lower runs first); ties keep the order of adding.</summary>
    public double SortValue {
      get { return mVerifierArgs.SortValue; }
      set {
        if (mVerifierEngine != null) throw new VerifierException("SortValue cannot be changed after the verifier has been added to a VerifierEngine", this);
        mVerifierArgs.SortValue = value;
      }
    }

    public int InitializationOrder {
      get { return mInitializationOrder; }
      internal set { mInitializationOrder = value; }
    }

    public ReadOnlyCollection<TriggerLink> TriggerLinks { get { return mVerifierArgs.TriggerLinks.AsReadOnly(); } }

    /// <summary>Runs this verifier when the given member of the applicable type changes.</summary>
    public void AddTrigger(TriggerItem pTriggerItem) {
      AddTrigger(new TriggerLink(pTriggerItem, (TriggerTargetNavigator)null, false));
    }

    public void AddTrigger(string pMemberName) {
      AddTrigger(new TriggerItem(ApplicableType, pMemberName));
    }

    public void AddTrigger(TriggerLink pTriggerLink) {
      if (mVerifierArgs.TriggerLinks.Exists(tl => tl.TriggerItem == pTriggerLink.TriggerItem)) return;
      mVerifierArgs.TriggerLinks.Add(pTriggerLink);
      if (mVerifierEngine != null) mVerifierEngine.RegisterTrigger(this, pTriggerLink.TriggerItem);
    }

    public void RemoveTrigger(TriggerItem pTriggerItem) {
      var removed = mVerifierArgs.TriggerLinks.RemoveAll(tl => tl.TriggerItem == pTriggerItem);
      if (removed > 0 && mVerifierEngine != null) mVerifierEngine.UnregisterTrigger(this, pTriggerItem);
    }

    /// <summary>Whether the rule applies to the item; by default it always does.</summary>
    public virtual VerifierApplicability IsApplicable(object pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      return VerifierApplicability.Yes;
    }

    public abstract VerifierResult Verify(object pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext);

    public int CompareTo(Verifier pOther) {
      var result = SortValue.CompareTo(pOther.SortValue);
      return result != 0 ? result : InitializationOrder.CompareTo(pOther.InitializationOrder);
    }

    public override string ToString() { return Description; }

    /// <summary>The text of a [Description] attribute on the type's property; null if it has none.</summary>
    public static string GetDescriptionAttributeValue(Type pType, string pPropertyName) {
      if (pType == null || pPropertyName == null) return null;
      var pd = TypeDescriptor.GetProperties(pType)[pPropertyName];
      var attr = pd == null ? null : pd.Attributes[typeof(DescriptionAttribute)] as DescriptionAttribute;
      return attr == null || String.IsNullOrEmpty(attr.Description) ? null : attr.Description;
    }

    /// <summary>Runs this verifier for a trigger: on the trigger instance, or on the target(s) its link leads to.</summary>
    internal bool ExecuteTrigger(TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      var link = mVerifierArgs.TriggerLinks.Find(tl => tl.TriggerItem.MemberName == pTriggerContext.TriggerItem.MemberName
        && tl.TriggerItem.Type.IsAssignableFrom(pTriggerContext.TriggerItem.Type));
      if (link == null || link.TargetNavigator == null) {
        return Execute(pTriggerContext.TriggerItemInstance, pTriggerContext, pVerifierContext);
      }
      var target = link.GetTarget(pTriggerContext.TriggerItemInstance);
      if (!link.ReturnsMultipleTargets) return Execute(target, pTriggerContext, pVerifierContext);
      foreach (var item in new IterIsolate((System.Collections.IEnumerable)target)) {
        if (!Execute(item, pTriggerContext, pVerifierContext)) return false;
      }
      return true;
    }

    /// <summary>Runs this verifier on one item and records the result; false means the batch stops.</summary>
    internal bool Execute(object pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      VerifierResult result;
      try {
        var applicability = IsApplicable(pItemToVerify, pTriggerContext, pVerifierContext);
        if (applicability.Code == VerifierApplicabilityCode.No) {
          result = new VerifierResult(VerifierResultCode.OkNotApplicable, applicability.Message);
        } else if (applicability.Code == VerifierApplicabilityCode.InsufficientData) {
          result = new VerifierResult(VerifierResultCode.ErrorInsufficientData, applicability.Message);
        } else {
          result = Verify(pItemToVerify, pTriggerContext, pVerifierContext);
        }
      } catch (VerifierException) {
        throw;
      } catch (Exception e) {
        throw new VerifierException("Unable to execute verifier", e, this);
      }
      result.Verifier = this;
      result.VerifierContext = pVerifierContext;
      result.TriggerContext = pTriggerContext;
      result.TargetInstance = pItemToVerify;
      pVerifierContext.VerifierResults.Add(result);

      var engine = pVerifierContext.VerifierEngine;
      if (engine != null && engine.BatchInterceptor != null
          && engine.BatchInterceptor(pItemToVerify, pTriggerContext, pVerifierContext) == VerifierOnErrorMode.Stop) {
        return false;
      }
      return !(result.IsError && pVerifierContext.OnErrorMode == VerifierOnErrorMode.Stop);
    }

    private readonly VerifierArgs mVerifierArgs;
    private VerifierEngine mVerifierEngine;
    private int mInitializationOrder;
  }

  /// <summary>
  /// A verifier for instances of <typeparamref name="T"/>.
  /// </summary>
  public abstract class Verifier<T> : Verifier where T : class {
    protected Verifier(VerifierArgs pArgs) : base(pArgs) { }

    public sealed override VerifierApplicability IsApplicable(object pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      return IsApplicableTyped((T)pItemToVerify, pTriggerContext, pVerifierContext);
    }

    public sealed override VerifierResult Verify(object pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      return VerifyTyped((T)pItemToVerify, pTriggerContext, pVerifierContext);
    }

    protected virtual VerifierApplicability IsApplicableTyped(T pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext) {
      return VerifierApplicability.Yes;
    }

    protected abstract VerifierResult VerifyTyped(T pItemToVerify, TriggerContext pTriggerContext, VerifierContext pVerifierContext);
  }

  /// <summary>
  /// Whether a verifier applies to an item, with an optional message.
  /// </summary>
  public class VerifierApplicability {
    public static readonly VerifierApplicability Yes = new VerifierApplicability(VerifierApplicabilityCode.Yes);
    public static readonly VerifierApplicability No = new VerifierApplicability(VerifierApplicabilityCode.No);
    public static readonly VerifierApplicability InsufficientData = new VerifierApplicability(VerifierApplicabilityCode.InsufficientData);

    public VerifierApplicability(VerifierApplicabilityCode pCode) : this(pCode, null) { }
    public VerifierApplicability(VerifierApplicabilityCode pCode, string pMessage) {
      Code = pCode;
      Message = pMessage;
    }
    public VerifierApplicabilityCode Code { get; private set; }
    public string Message { get; private set; }
  }

  /// <summary>
  /// A list of verifiers.
  /// </summary>
  public class VerifierCollection : Collection<Verifier> {
    public VerifierCollection() { }
    public VerifierCollection(IEnumerable<Verifier> pVerifiers) {
      foreach (var verifier in pVerifiers) Add(verifier);
    }
  }
}
