using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.Validation {
  /// <summary>
  /// Represents a single verifier that is capable of checking a instance for rule compliance.
  /// </summary>
  [DebuggerDisplay("Verifier: {ErrorMessageInfo}; {ApplicableType}")]
  public abstract class Verifier : IComparable<Verifier> {

    /// <summary>
    /// The default sort value for a <see cref="Verifier"/>.  The higher the value, the later the verifier is executed.
    /// When executing in tiered mode (the default behavior for a <see cref="VerifierEngine" />),
    /// higher valued verifiers are only eligible to execute if all lower valued verifiers pass.
    /// </summary>
    public const double DefaultSortValue = 0;

    /// <summary>
    /// Constructs a new <see cref="Verifier"/> and attaches to the given <see cref="VerifierArgs"/> instance. Each <see cref="Verifier" />
    /// has a reference to its <see cref="VerifierArgs" /> container functioning as the verifier configuration information repository.  Once attached to a VerifierArgs instance,
    /// the VerifierArgs instance is "frozen" in the sense that many attributes of it cannot be changed.
    /// </summary>
    /// <param name="args">The VerifierArgs that the verifier will use as its primary configuration information resource.</param>
    protected Verifier(VerifierArgs args) {
      // The args are stored before the sharing check, so a rejected construction has still
      // overwritten _verifierArgs, but the args keep their first owner.
      _verifierArgs = args;
      // One VerifierArgs per verifier: the args hold a back reference through Verifier, and a
      // second owner would overwrite it.
      if (_verifierArgs.Verifier != null) throw new VerifierException("VerifierArgs may not be shared between verifiers");
      _verifierArgs.Verifier = this;
    }

    /// <summary>
    /// Returns the <see cref="VerifierEngine"/> that the Verifier is associated with.
    /// </summary>
    public VerifierEngine VerifierEngine {
      get { return _verifierEngine; }
      protected internal set { _verifierEngine = value; }
    }

    internal void Attaching() {
      // _attaching is true only for the duration of OnVerifierEngineAttach, which lets
      // ErrorIfFrozen skip its check while the verifier configures itself on attach; the using
      // block resets the flag even if the hook throws.
      using (new BooleanUsingBlock(b => _attaching = b)) {
        OnVerifierEngineAttach();
      }
    }

    /// <summary>
    /// This method is called when the <see cref="Verifier" /> is attached to a VerifierEngine. At this point the verifier's VerifierEngine has already been set.
    /// This method is never called more than once.
    /// </summary>
    protected virtual void OnVerifierEngineAttach() {
    }

    /// <summary>
    /// Returns whether or not this Verifier is applicable for the specified itemToVerify and context.
    /// </summary>
    /// <param name="itemToVerify">The target of the verification process.</param>
    /// <param name="triggerContext">The TriggerContext that contains the information on how this verifier was triggered.</param>
    /// <param name="verifierContext">The VerifierContext for this execution of the VerifierEngine.</param>
    /// <returns>A VerifierApplicability; either (Yes, No, or InsufficientInformation)</returns>
    public virtual VerifierApplicability IsApplicable(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      return VerifierApplicability.Yes;
    }

    /// <summary>
    /// The "id" of a Verifier that is used when a VerifierResult is returned as a communication mechanism between the verifier and the engine.
    /// </summary>
    public VerifierErrorMessageInfo ErrorMessageInfo {
      get { return VerifierArgs.ErrorMessageInfo; }
    }

    /// <summary>
    /// The main type that this verifier targets. 
    /// </summary>
    public Type ApplicableType {
      get {
        return VerifierArgs.ApplicableType;
      }
    }

    /// <summary>
    /// The <see cref="VerifierOptions" /> for this Verifier; these may be changed or assigned to multiple verifiers.
    /// Note: VerifierOptions may not be shared between verifiers.
    /// </summary>
    public VerifierOptions VerifierOptions {
      get {
        return VerifierArgs.VerifierOptions;
      }
    }

    /// <summary>
    /// Returns the <see cref="VerifierArgs" /> for this Verifier.
    /// </summary>
    public virtual VerifierArgs VerifierArgs {
      get { return _verifierArgs; }
      protected set { _verifierArgs = value; }
    }

    /// <summary>
    /// Checks to see if the underlying VerifierArgs is attached to anyone else,
    /// if so, throws an exception.
    /// </summary>
    protected internal void ErrorIfFrozen() {
      // While attaching, changes made by OnVerifierEngineAttach (such as updating default error
      // messages) are allowed even though the args are already frozen.
      if (_attaching) return;
      if (_verifierArgs != null) _verifierArgs.ErrorIfFrozen();
    }

    /// <summary>
    /// Adds a property based trigger to the targeted target type.
    /// </summary>
    /// <param name="triggerItem">The Item that identifies when this Verifier should be fired.</param>
    public void AddTrigger(TriggerItem triggerItem) {
      // Triggers for other types need navigation information, so this overload accepts only items
      // whose Type equals ApplicableType exactly; a subtype or base type is rejected too.
      if (triggerItem.Type != ApplicableType) 
        throw new VerifierException("This overload cannot be used to add a TriggerItem for a type other than the verifier's ApplicableType. Use an overload that specifies either a TriggerLink or some other form of target navigation information", this);
      VerifierArgs.AddTriggerBase(triggerItem);
    }

    /// <summary>
    /// Add a trigger that fires when the specified property on the verifier's ApplicableType type is changed.
    /// </summary>
    /// <param name="memberName"></param>
    public void AddTrigger(string memberName) {
      var triggerItem = new TriggerItem(ApplicableType, memberName);
      AddTrigger(triggerItem);
    }

    /// <summary>
    /// Add a trigger that fires when a member of the verifier's ApplicableType type is changed.
    /// </summary>
    /// <param name="memberNames"></param>
    public void AddTriggers(params string[] memberNames) {
      // Members are added one at a time, so if one fails, the triggers added before it stay in
      // place.
      foreach (var memberName in memberNames) {
        AddTrigger(memberName);
      }
    }

    /// <summary>
    /// Adds a TriggerLink to this Verifier.  The TriggerLink then defines what Types are targeted for this verifier.
    /// including specific properties if they are provided.
    /// <para>Note: The TriggerLinks collection explicitly cannot contain duplicates. In cases where a duplicate TriggerLink is added, a <see cref="VerifierException" /> will be thrown</para>
    /// </summary>
    /// <param name="triggerLink"></param>
    public void AddTrigger(TriggerLink triggerLink) {
      VerifierArgs.AddTrigger(triggerLink);
    }

    /// <summary>
    /// Removes a TriggerItem from this Verifier.
    /// </summary>
    /// <param name="triggerItem"></param>
    public void RemoveTrigger(TriggerItem triggerItem) {
      VerifierArgs.RemoveTrigger(triggerItem);
    }

    /// <summary>
    /// Removes a property based trigger to the targeted target type.
    /// </summary>
    /// <param name="memberName">The member that identifies when this Verifier should be fired.</param>
    public void RemoveTrigger(string memberName) {
      var triggerItem = new TriggerItem(ApplicableType, memberName);
      RemoveTrigger(triggerItem);
    }

    /// <summary>
    /// Removes the trigger for each of the supplied memberNames.
    /// </summary>
    /// <param name="memberNames"></param>
    public void RemoveTriggers(params string[] memberNames) {
      // Members are removed one at a time, so a failure partway leaves the earlier removals in
      // effect.
      foreach (var memberName in memberNames) {
        RemoveTrigger(memberName);
      }
    }

    /// <summary>
    /// Once it has been added to a VerifierEngine, a readonly collection of the <see cref="TriggerLink" /> for the <see cref="Verifier" />.
    /// Initially empty.
    /// </summary>
    public ReadOnlyCollection<TriggerLink> TriggerLinks {
      get { return VerifierArgs.TriggerLinks; }
    }

    /// <summary>
    /// A <see cref="Double"/> specifying the overall sequencing priority of the <see cref="Verifier"/> within the <see cref="VerifierEngine"/>. Defaults to <see cref="Verifier.DefaultSortValue"/>.
    /// </summary>
    public double SortValue {
      get { return VerifierArgs.SortValue; }
      set {
        // The engine orders verifiers by SortValue when they are added, so changing it afterwards
        // would leave that order stale; remove, change and re-add instead.
        if (_verifierEngine != null) throw new VerifierException("SortValue cannot be changed on a verifier after it is has been added to a VerifierEngine; you must remove the verifier, change the sort value and then re-add the verifier", this);
        VerifierArgs.SortValue = value;
      }
    }

    /// <summary>
    /// If the Verifier is added to a VerifierEngine this value will contain a unique integer representing the order in which the Verifier was initialized.
    /// </summary>
    public int InitializationOrder {
      get { return _initializationOrder; }
      internal set { _initializationOrder = value; }
    }

    /// <summary>
    /// Verifier execution sequencing is determined first by the Verifier's <see cref="SortValue"/> and then in the order in which they are initialized within the <see cref="VerifierEngine"/>.
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public int CompareTo(Verifier other) {
      // SortValue is compared first and InitializationOrder breaks ties, so verifiers with equal
      // SortValue run in the order the engine initialized them. Example: sort values 0, 0 and -1
      // with orders 1, 2 and 3 run as 3, 1, 2.
      var result = SortValue.CompareTo(other.SortValue);
      if (result != 0) return result;
      result = InitializationOrder.CompareTo(other.InitializationOrder);
      return result;
    }

    /// <summary>
    /// Executes this verifier against the target or targets identified by the triggering context.
    /// </summary>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns></returns>
    protected internal bool ExecuteTrigger(TriggerContext triggerContext, VerifierContext verifierContext) {

      // With no TriggerLink for the trigger item, the triggering instance itself is the target.
      var triggerLink = VerifierArgs.GetTriggerLink(triggerContext.TriggerItem);

      if (triggerLink == null) {
        return Execute(triggerContext.TriggerItemInstance, triggerContext, verifierContext);
      }

      // A single-target link resolves straight to the instance to check.
      if (!triggerLink.ReturnsMultipleTargets) {
        var itemToVerify = triggerLink.GetTarget(triggerContext.TriggerItemInstance);
        return Execute(itemToVerify, triggerContext, verifierContext);
      }

      var itemsNav = triggerLink.GetTarget(triggerContext.TriggerItemInstance);
      var itemsEnum = itemsNav as System.Collections.IEnumerable;
      // A link marked as returning multiple targets must resolve to an IEnumerable; anything else,
      // including null, is a configuration error.
      if (itemsEnum == null) throw new VerifierException("TriggerLink does not resolve to multiple target instances", this);

      foreach (var itemToVerify in itemsEnum) {
        var processed = Execute(itemToVerify, triggerContext, verifierContext);
        // Stops at the first target whose execution asks to stop; later targets are not checked
        // and the method returns false.
        if (!processed) return false;
      }

      return true;
    }

    protected internal bool Execute(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      // Every execution produces a result, including not-applicable and insufficient-data results,
      // and each one is recorded below.
      var vr = ExecuteForResult(itemToVerify, triggerContext, verifierContext);

      // add returned verifier results with context information
      vr.Verifier = this;
      vr.VerifierContext = verifierContext;
      vr.TriggerContext = triggerContext;
      vr.TargetInstance = itemToVerify;
      var propertyNames = vr.PropertyNames;

      // The result is added before the stop checks, so the result that triggers a stop is still in
      // the collection.
      verifierContext.VerifierResults.Add(vr);

      // BatchInterceptor is read from VerifierEngine, so Execute requires the verifier to be
      // attached to an engine. The interceptor can stop the run after any verifier, whether or not
      // it found an error.
      if (VerifierEngine.BatchInterceptor != null) {
        if (this.VerifierEngine.BatchInterceptor(itemToVerify, triggerContext, verifierContext) == VerifierErrorContinuationMode.Stop) return false;
      }

      // Errors stop the run only under Stop mode; WasStopped is set only here, not when the
      // interceptor stops.
      if (vr.IsError && verifierContext.ErrorContinuationMode == VerifierErrorContinuationMode.Stop) {
        verifierContext.VerifierResults.WasStopped = true;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Returns the errorMessageInfo passed in if not empty, else this verifier's own ErrorMessageInfo
    /// </summary>
    /// <param name="errorMessageInfo"></param>
    /// <returns></returns>
    private VerifierErrorMessageInfo GetBestErrorMessageInfo(VerifierErrorMessageInfo errorMessageInfo) {
      // An applicability result can carry its own message; only when that message is empty does
      // the verifier's own message info take its place.
      if (!errorMessageInfo.IsEmpty) return errorMessageInfo;
      return this.ErrorMessageInfo;
    }

    /// <summary>
    /// Returns a VerifierResult that represents the result of the execution of this Verifier.
    /// </summary>
    /// <param name="itemToVerify"></param>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns></returns>
    private VerifierResult ExecuteForResult(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      try {
        // Each verifier writes its own continuation mode into the shared context before running,
        // so Execute reads the mode of the verifier that just ran.
        verifierContext.ErrorContinuationMode = VerifierOptions.ErrorContinuationMode;
        var ia = IsApplicable(itemToVerify, triggerContext, verifierContext);
        // No becomes an OkNotApplicable result, and InsufficientData becomes an
        // ErrorInsufficientData error; Verify runs only for Yes.
        if (ia.Code == VerifierApplicabilityCode.No) {
          return new VerifierResult(VerifierResultCode.OkNotApplicable, GetBestErrorMessageInfo(ia.ErrorMessageInfo));
        } else if (ia.Code == VerifierApplicabilityCode.InsufficientData) {
          return new VerifierResult(VerifierResultCode.ErrorInsufficientData, GetBestErrorMessageInfo(ia.ErrorMessageInfo));
        } else
          return Verify(itemToVerify, triggerContext, verifierContext);

      } catch (Exception e) {
        // Any exception, from IsApplicable or Verify, is wrapped with this verifier attached so
        // the failing rule can be identified.
        throw new VerifierException("Unable to execute verifier", e, this);
      }
    }


    /// <summary>
    /// Override this method to implement the actual verification code.
    /// </summary>
    /// <param name="itemToVerify">The instance to validate.</param>
    /// <param name="triggerContext">Context that contains the triggering instance, the source instance and other information on how this verifier was initiated.</param>
    /// <param name="verifierContext">The VerifierContext containing contexual information for the overall execution of the VerifierEngine.</param>
    /// <returns>The result of the verification process.</returns>
    public abstract VerifierResult Verify(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext);

    // state
    bool _attaching = false;
    int _initializationOrder;
    VerifierEngine _verifierEngine;
    VerifierArgs _verifierArgs;
    

  }

  /// <summary>
  /// Built with fresh args so that it can carry only an error message; Verify must never be
  /// reached.
  /// </summary>
  internal class NullVerifier : Verifier {
    public NullVerifier(string errorMessage) : base(new VerifierArgs()) {
      // ErrorMessageInfo is read through the args, so this writes the message into the new
      // VerifierArgs.
      this.ErrorMessageInfo.ErrorMessage = errorMessage;
    }
    protected NullVerifier(VerifierArgs args) : base(args) {
    }

    public override VerifierResult Verify(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      throw new NotImplementedException();
    }
  }
}
