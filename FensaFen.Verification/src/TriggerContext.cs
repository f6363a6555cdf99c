namespace FensaFen.Verification {
  /// <summary>
  /// Contextual information related to the scenario causing a verifier evaluation to trigger.
  /// </summary>
  public class TriggerContext {
    #region Private Variables

    private TriggerItem mTriggerItem;
    private TriggerTiming mTiming;
    private object mTriggerItemInstance;
    private object mProposedValue;

    #endregion

    #region Properties

    /// <summary>
    /// Item that is the target of the verification.
    /// </summary>
    public TriggerItem TriggerItem {
      get { return mTriggerItem; }
    }

    /// <summary>
    /// When trigger is taking place.
    /// </summary>
    public TriggerTiming Timing {
      get { return mTiming; }
    }

    /// <summary>
    /// Specific instance for which the verification was triggered.
    /// </summary>
    public object TriggerItemInstance {
      get { return mTriggerItemInstance; }
    }

    /// <summary>
    /// Value, if any, being proposed for a property change or return from a function.
    /// </summary>
    public object ProposedValue {
      get { return mProposedValue; }
    }

    #endregion Properties

    #region Initialization

    /// <summary>
    /// Constructs an instance of a TriggerContext.
    /// </summary>
    /// <param name="pTriggerItem">Item causing the verifier evaluation.</param>
    /// <param name="pTriggerItemInstance">Specific instance causing the verifier evaluation.</param>
    /// <param name="pTiming">Whether the evaluation is before or after a change to the item.</param>
    /// <param name="pProposedValue">Proposed value used when evaluating the validity of a value.</param>
    public TriggerContext(TriggerItem pTriggerItem, object pTriggerItemInstance, TriggerTiming pTiming, object pProposedValue) {
      // Every field is set only here, so a context is immutable once built.
      this.mTriggerItem = pTriggerItem;
      this.mTiming = pTiming;
      this.mTriggerItemInstance = pTriggerItemInstance;
      this.mProposedValue = pProposedValue;
    }

    #endregion Initialization
  }
}
