/*
 * Event data for a change to a set of verifiers: the kind of change, the Verifier affected and,
 * optionally, a TriggerItem.
 */
using System;

namespace FensaFen.Validation {
  public class VerifiersChangedEventArgs : EventArgs {

    private VerifiersChangedType _changedType;
    private Verifier _verifier;
    private TriggerItem _trigger;
    /// <summary>
    /// Trigger stays null when this overload is used.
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

    public VerifiersChangedType VerifiersChangedType { get { return _changedType; } }
    /// <summary>
    /// Verifier and Trigger can be replaced after construction; only the change kind is fixed.
    /// </summary>
    public Verifier Verifier { get { return _verifier; } set { _verifier = value; } }
    public TriggerItem Trigger { get { return _trigger; } set { _trigger = value; } }
  }
}
