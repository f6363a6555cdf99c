using System;

namespace FensaFen.Verification {
  /// <summary>
  /// Used by verifier management events, such as <see cref="VerifierMgr.VerifiersChanged"/>.
  /// </summary>
  public class VerifiersChangedEventArgs : EventArgs {

    #region Fields

    /// <summary>
    /// Fixed at construction; unlike Verifier and Trigger it has no setter.
    /// </summary>
    private VerifiersChangedType mChangedType;
    /// <summary>
    /// Settable so handlers can replace the verifier reported to later handlers sharing the same
    /// arguments object.
    /// </summary>
    private Verifier mVerifier;
    private TriggerItem mTrigger;

    #endregion

    #region Properties

    /// <summary>
    /// Gets the type of event.
    /// </summary>
    /// <value>The type of the verifiers changed.</value>
    public VerifiersChangedType VerifiersChangedType {
      get { return this.mChangedType; }
    }

    /// <summary>
    /// Gets or sets the verifier in the event.
    /// </summary>
    /// <value>The verifier.</value>
    public Verifier Verifier {
      get { return this.mVerifier; }
      set { this.mVerifier = value; }
    }

    /// <summary>
    /// Gets or sets the trigger in the event
    /// </summary>
    /// <value>The trigger.</value>
    public TriggerItem Trigger {
      get { return this.mTrigger; }
      set { this.mTrigger = value; }
    }

    #endregion

    #region Ctor

    /// <summary>
    ///   Initializes a new instance of the <see cref="VerifiersChangedEventArgs" /> class.
    /// </summary>
    public VerifiersChangedEventArgs(VerifiersChangedType pChangedType, Verifier pVerifier) {
      // The two-argument form leaves Trigger null, so verifier-only events carry no trigger.
      this.mChangedType = pChangedType;
      this.mVerifier = pVerifier;
    }


    /// <summary>
    ///   Initializes a new instance of the <see cref="VerifiersChangedEventArgs" /> class.
    /// </summary>
    public VerifiersChangedEventArgs(VerifiersChangedType pChangedType, Verifier pVerifier, TriggerItem pTrigger) {
      this.mChangedType = pChangedType;
      this.mVerifier = pVerifier;
      this.mTrigger = pTrigger;
    }
    #endregion
  }
}
