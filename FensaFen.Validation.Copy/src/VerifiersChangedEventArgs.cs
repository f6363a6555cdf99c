/*
 * Event data describing a change to the verifier or trigger lists: the kind of change is fixed at
 * construction, while the verifier and the trigger stay settable.
 */
using System;

namespace FensaFen.Validation {
  public class VerifiersChangedEventArgs : EventArgs {
    /// <summary>
    /// Leaves Trigger null unless it is set later.
    /// </summary>
    public VerifiersChangedEventArgs(VerifiersChangedType changedType, Verifier verifier) {
      _changedType = changedType;
      _verifier = verifier;
    }

    public VerifiersChangedEventArgs(VerifiersChangedType changedType, Verifier verifier, TriggerItem trigger) {
      _changedType = changedType;
      _verifier = verifier;
      _trigger = trigger;
    }

    public VerifiersChangedType VerifiersChangedType {
      get { return _changedType; }
    }
    public Verifier Verifier {
      get { return _verifier; }
      set { _verifier = value; }
    }
    public TriggerItem Trigger {
      get { return _trigger; }
      set { _trigger = value; }
    }

    private VerifiersChangedType _changedType;
    private Verifier _verifier;
    private TriggerItem _trigger;
  }
}
