namespace FensaFen.Validation
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Diagnostics;
  using FensaFen.Core;

  /// <summary>
  /// Base class for all verifiers.
  /// </summary>
  /// <remarks>
  /// Verifiers are reusable, never stateful, and never veto. 
  /// They should not store data about the instance they are verifying. 
  /// They should not cancel verifications.  (Well ever, but in practice not; just
  /// tell the engin to halt further processing).
  /// </remarks>
  [DebuggerDisplay("{GetType()}; {ErrorMessageInfo}; {ApplicableType}")]
  public abstract class Verifier : IComparable<Verifier> {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="args"><see cref="VerifierArgs"/></param>
    protected Verifier(VerifierArgs args) {
      this._verifierArgs = args;
      // VerifierArgs holds a back-reference to one verifier. Reusing the same args would rebind
      // that reference, so sharing is rejected.
      if (_verifierArgs.Verifier != null) throw new VerifierException("VerifierArgs may not be shared between verifiers");
      _verifierArgs.Verifier = this;
    }
    /// <summary>
    /// Verifier Engine
    /// </summary>
    public VerifierEngine VerifierEngine {
      get { return this._verifierEngine;}
      protected internal set { this._verifierEngine = value;} 
    }

    internal void Attaching() {
      // While OnVerifierEngineAttach runs, the _attaching flag makes ErrorIfFrozen a no-op, so the
      // attach hook can still change frozen settings.
      using (new BooleanUsingBlock((b) => _attaching = b)) {
        OnVerifierEngineAttach();
      }
    }
    /// <summary>
    /// The instance being verified.
    /// </summary>
    public abstract VerifierResult Verify(object itemToVerify,
                                          TriggerContext triggerContext,
                                          VerifierContext verifierContext);
    /// <summary>
    /// Actions that will occur when the <see cref="VerifierEngine"/> is attached. 
    /// </summary>
    protected virtual void OnVerifierEngineAttach() {
    }
    /// <summary>
    /// Whether the verifier should run for the given <see cref="TriggerContext"/> and <see cref="VerifierContext"/>.
    /// </summary>
    /// <param name="itemToVerify">Target item to verify</param>
    /// <param name="triggerContext">TriggerContext</param>
    /// <param name="verifierContext">VerifierContext</param>
    /// <returns>Whether the verifier is applicable.</returns>
    public virtual VerifierApplicability IsApplicable(object itemToVerify, 
                                              TriggerContext triggerContext,
                                              VerifierContext verifierContext) {
      return VerifierApplicability.Yes;
    }

    /// <summary>
    /// Retrieves the <see cref="VerifierErrorMessageInfo" />
    /// </summary>
    public VerifierErrorMessageInfo ErrorMessageInfo => this.VerifierArgs.ErrorMessageInfo;

    /// <summary>
    /// The type being verified.
    /// </summary>
    public Type ApplicableType => this.VerifierArgs.ApplicableType;

    /// <summary>
    /// Modes of operations, default is immutable.
    /// </summary>
    public VerifierOptions VerifierOptions => this.VerifierArgs.VerifierOptions;

    /// <summary>
    /// The <see cref="VerifierArgs"/> used
    /// to create this verifier.
    /// </summary>
    public virtual VerifierArgs VerifierArgs {
      get { return _verifierArgs; }
      protected set { _verifierArgs = value; }
    }

    /// <summary>
    /// Throws an exception if this instance is frozen.
    /// </summary>
    protected internal void ErrorIfFrozen() {
      // This skip applies only for the duration of Attaching.
      if (_attaching) return;
      if (_verifierArgs != null) {
        _verifierArgs.ErrorIfFrozen();
      }
    }
    /// <summary>
    /// Adds a trigger to this verifier.  Verifiers are associated with types on which they execute 
    /// and properties on which they are applied. They always have one "Native" trigger based on their <see cref="ApplicableType"/>.
    /// This method allows you to add additional triggers. Unlike standard C# attributes, a verifier
    /// can be associated with an infinite number of trigger events.  
    /// </summary>
    /// <param name="triggerItem">A <see cref="TriggerItem" /> instance.</param>
    public void AddTrigger(TriggerItem triggerItem) {
      // Triggers for other types need a TriggerLink to navigate from the trigger instance to the
      // verified item, so plain items are limited to ApplicableType.
      if (triggerItem.Type != this.ApplicableType)
        throw new VerifierException("This overload cannot be used to add a TriggerItem for a type other than the verifier's ApplicableType. Use an overload that specifies either a TriggerLink or some other form of target navigation information", this);
      this.VerifierArgs.AddTriggerBase(triggerItem);
    }
    /// <summary>
    /// Adds a trigger to this verifier.. The provided memberName
    /// should be the name of a member of the <see cref="Verifier.ApplicableType"/>.
    /// </summary>
    /// <param name="memberName">Member name</param>
    public void AddTrigger(string memberName) {
      var item = new TriggerItem(this.ApplicableType, memberName);
      AddTrigger(item);
    }
    /// <summary>
    /// Adds multibple triggers to this verifier.
    /// </summary>
    /// <param name="memberNames">A params list of member names.</param>
    public void AddTriggers(params string[] memberNames) {
      foreach (var memberName in memberNames) {
        AddTrigger(memberName);
      }
    }
    /// <summary>
    /// Adds a <see cref="TriggerLink" /> to this verifier
    /// </summary>
    /// <param name="triggerLink"> A <see cref="TriggerLink"/> instance</param>
    public void AddTrigger(TriggerLink triggerLink) {
      this.VerifierArgs.AddTrigger(triggerLink);
    }
    /// <summary>
    /// Removes a trigger from this verifier.
    /// </summary>
    /// <param name="triggerItem"> The <see cref="TriggerItem" /> to remove.</param>
    public void RemoveTrigger(TriggerItem triggerItem) {
      this.VerifierArgs.RemoveTrigger(triggerItem);
    }
    /// <summary>
    /// Removes a trigger from this verifier.
    /// </summary>
    /// <param name="memberName"> The name of the Member to remove</param>
    public void RemoveTrigger(string memberName) {
      var triggerItem = new TriggerItem(this.ApplicableType, memberName);
      RemoveTrigger(triggerItem);
    }
    /// <summary>
    /// Removes a collection of triggers.
    /// </summary>
    /// <param name="memberNames"> An array of member names</param>
    public void RemoveTriggers(params string[] memberNames) {
      foreach (var memberName in memberNames) {
        RemoveTrigger(memberName);
      }
    }
    /// <summary>
    /// Retrieves a collection of <see cref="TriggerLink" /> objects.
    /// </summary>
    public ReadOnlyCollection<TriggerLink> TriggerLinks => this.VerifierArgs.TriggerLinks;

    /// <summary>
    /// Default value of the <see cref="SortValue" /> property.
    /// </summary>
    public const double DefaultSortValue = 0.0D;
    /// <summary>
    /// Not thread safe for performance reasons. If you change these values dynamically
    /// your application will probably break.
    /// </summary>
    public double SortValue {
      get { return this.VerifierArgs.SortValue; }
      set {
        // The engine orders verifiers by SortValue when they are registered, so changing it
        // afterwards would leave them out of order.
        if (_verifierEngine != null) throw new VerifierException(
          "SortValue cannot be changed on a verifier after it is has been added to a VerifierEngine; you must "
          + "remove the verifier, change the sort value and then re-add the verifier", this);
        this.VerifierArgs.SortValue = value;
      }
    }
    /// <summary>
    /// Order in which this verifier was added to the verifier engine.
    /// </summary>
    public int InitializationOrder {
      get { return this._initializationOrder; }
      internal set { this._initializationOrder = value; }
    }
    /// <summary>
    /// CompareTo implementation.
    /// </summary>
    public int CompareTo(Verifier other) {
      int result;
      // Verifiers run in ascending SortValue order. Ties are broken by the order in which they
      // were added, so equal sort values run in insertion order.
      result = this.SortValue.CompareTo(other.SortValue);
      if (result != 0) return result;
      result = this.InitializationOrder.CompareTo(other.InitializationOrder);
      // this can happen because we can add a (Verifier) instance multiple times, 
      // with the same result - they cannot distinguish each other except by memory reference.
      return result;
    }
    protected internal bool ExecuteTrigger(TriggerContext triggerContext, VerifierContext verifierContext) {

      // A null link means the trigger fired on the verified object itself, so the trigger instance
      // is verified directly.
      var triggerLink = this.VerifierArgs.GetTriggerLink(triggerContext.TriggerItem);
      if (triggerLink == null) {
        return this.Execute(triggerContext.TriggerItemInstance, triggerContext, verifierContext);
      }
      else if (!triggerLink.ReturnsMultipleTargets) {
        var itemToVerify = triggerLink.GetTarget(triggerContext.TriggerItemInstance);
        return this.Execute(itemToVerify, triggerContext, verifierContext);
      }
      else {
        // A multi-target link must yield an IEnumerable. Items are verified in turn, and the loop
        // stops at the first one that asks processing to stop. An empty collection counts as
        // success.
        var targetList = triggerLink.GetTarget(triggerContext.TriggerItemInstance);
        var itemToVerifyList = targetList as IEnumerable;
          if (itemToVerifyList == null) {
            throw new VerifierException("TriggerLink does not resolve to multiple target instances", this);
          }
          // no point in using a LINQ method here because we want to early bail if any execute returns false;
          foreach (var itemToVerify in itemToVerifyList) {
            if (!this.Execute(itemToVerify, triggerContext, verifierContext)) {
              return false;
            }
          }
          // valid, b/c all items must be valid.
          return true;
      }
    }
    protected internal bool Execute(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {

      var verifierResult = this.ExecuteForResult(itemToVerify, triggerContext, verifierContext);
      verifierResult.Verifier = this;
      verifierResult.VerifierContext = verifierContext;
      verifierResult.TriggerContext = triggerContext;
      verifierResult.TargetInstance = itemToVerify;
      // force creation of PropertyNames
      var ignored = verifierResult.PropertyNames;
      verifierContext.VerifierResults.Add(verifierResult);
      // do this after adding the result.
      var batchInterceptor = this.VerifierEngine.BatchInterceptor;
      if (batchInterceptor != null && batchInterceptor(itemToVerify, triggerContext, verifierContext) ==
        VerifierErrorContinuationMode.Stop) {
        return false;
      }
      // Stopping on error depends on the continuation mode that ExecuteForResult copied from this
      // verifier's options.
      if (verifierResult.IsError && verifierContext.ErrorContinuationMode == VerifierErrorContinuationMode.Stop) {
        verifierContext.VerifierResults.WasStopped = true;
        return false;
      }
      // by definition verifiers never fail, they just produce a result. It is up to the caller to determine 
      // how to deal with results that are not valid.
      return true;
    }

    private VerifierErrorMessageInfo GetBestErrorMessageInfo(VerifierErrorMessageInfo errorMessageInfo) {
      if (!errorMessageInfo.IsEmpty) { return errorMessageInfo; }
      return this.ErrorMessageInfo;
    }
    private VerifierResult ExecuteForResult(object itemToVerify, TriggerContext triggerContext, VerifierContext verifierContext) {
      try {
        // The current verifier's options overwrite the shared context's mode, so each verifier
        // governs its own continuation.
        verifierContext.ErrorContinuationMode = this.VerifierOptions.ErrorContinuationMode;

        var applicability = this.IsApplicable(itemToVerify, triggerContext, verifierContext);
        if (applicability.Code == VerifierApplicabilityCode.NotApplicable) {
          // If applicability supplies no message, the verifier's own message is used instead.
          return new VerifierResult(VerifierResultCode.OkNotApplicable,
            GetBestErrorMessageInfo(applicability.ErrorMessageInfo));
        }
        else if (applicability.Code == VerifierApplicabilityCode.InsufficientData) {
          return new VerifierResult(VerifierResultCode.ErrorInsufficientData,
            GetBestErrorMessageInfo(applicability.ErrorMessageInfo));
        }

        return this.Verify(itemToVerify, triggerContext, verifierContext);
      }
      catch (Exception ex) {
        // Every failure, including one thrown by Verify in a subclass, is wrapped so that the
        // failing verifier is attached to the exception.
        throw new VerifierException("Unable to execute verifier", ex, this);
      }
    }

    
    bool _attaching;
    int _initializationOrder;
    // Don't expose publicly - can't be reliable done.
    VerifierEngine _verifierEngine;
    VerifierArgs _verifierArgs;
  };
}
