using System;
using System.Collections.Generic;

namespace FensaFen.Verification {
  /// <summary>
  /// The settings of one verifier: its applicable type, when it runs, its sort value and triggers.
  /// Each verifier owns its own args.
  /// </summary>
  [Serializable]
  public class VerifierArgs {
    public VerifierArgs() { }

    /// <summary>A copy of the given args (not yet owned by a verifier).</summary>
    public VerifierArgs(VerifierArgs pArgs) {
      ApplicableType = pArgs.ApplicableType;
      ExecutionModes = pArgs.ExecutionModes;
      SortValue = pArgs.SortValue;
      mTriggerLinks.AddRange(pArgs.mTriggerLinks);
    }

    /// <summary>Args read from a &lt;verifiers&gt; config entry (applicableType, executionModes, sortValue).</summary>
    public VerifierArgs(VerifierElement pElement) {
      ApplicableType = pElement.ApplicableType;
      if (pElement["executionModes"] != null) {
        ExecutionModes = (VerifierExecutionModes)Enum.Parse(typeof(VerifierExecutionModes), pElement.GetValue<string>("executionModes"), true);
      }
      if (pElement["sortValue"] != null) SortValue = pElement.GetValue<double>("sortValue");
    }

    public Type ApplicableType { get; protected set; }

    public VerifierExecutionModes ExecutionModes { get; set; } = VerifierExecutionModes.InstanceAndOnPresetTriggers;

    public double SortValue { get; set; }

    internal List<TriggerLink> TriggerLinks { get { return mTriggerLinks; } }

    [NonSerialized]
    internal Verifier Verifier;

    [NonSerialized]
    private List<TriggerLink> mTriggerLinks = new List<TriggerLink>();
  }

  /// <summary>
  /// The state of one verification batch: the results so far, what to do on an error, and a
  /// caller-defined context object.
  /// </summary>
  public class VerifierContext {
    public VerifierContext() : this(VerifierOnErrorMode.Continue, null) { }

    public VerifierContext(VerifierOnErrorMode pOnErrorMode, object pCustomContext) {
      OnErrorMode = pOnErrorMode;
      CustomContext = pCustomContext;
    }

    public VerifierOnErrorMode OnErrorMode { get; set; }
    public object CustomContext { get; set; }
    public VerifierResultCollection VerifierResults { get; set; }
    public VerifierEngine VerifierEngine { get; internal set; }
    /// <summary>The verifier running now.</summary>
    public Verifier Verifier { get; internal set; }
    /// <summary>True while the batch interceptor is told that the batch has ended.</summary>
    public bool EndOfBatch { get; internal set; }
  }

  /// <summary>
  /// The base of the attributes that declare a verifier on a property.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
  public abstract class VerifierAttribute : Attribute {
    /// <summary>Builds the verifier the attribute declares for the property of the type.</summary>
    public Verifier BuildVerifier(Type pType, string pPropertyName) {
      return BuildVerifierCore(pType, pPropertyName);
    }

    protected abstract Verifier BuildVerifierCore(Type pType, string pPropertyName);
  }
}
