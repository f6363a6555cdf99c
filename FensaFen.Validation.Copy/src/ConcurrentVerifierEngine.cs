/*
 * Serializes every overridden member of VerifierEngine through one private monitor, so event
 * subscription, property reads and writes, verifier add and remove, trigger registration and
 * verifier lookups never run at the same time on different threads. Each override forwards to the
 * base member inside one of the two Safe helpers, which share the same lock object. The lock is
 * taken per call, so a sequence such as a lookup followed by a removal is not atomic as a whole.
 * Monitor is reentrant, so a nested call into another overridden member on the same thread takes
 * the lock again rather than blocking.
 */
namespace FensaFen.Validation
{
  using System;
  using System.Collections.Generic;
  using System.Resources;
  using System.Threading;
  using FensaFen.Core;

  /// <summary>
  /// Thread-safe version of the <see cref="VerifierEngine"/> class.
  /// </summary>
  class ConcurrentVerifierEngine : VerifierEngine {

    public ConcurrentVerifierEngine() { }

    /// <summary>
    /// The one monitor behind every wrapped member; replacing it per call or per member would let
    /// those calls overlap again.
    /// </summary>
    object _lock = new object();

    /// <summary>
    /// Subscribing and unsubscribing are serialized with all other members, so handler changes
    /// cannot interleave with Clear or with adding and removing verifiers.
    /// </summary>
    public override event EventHandler<VerifiersChangedEventArgs> VerifiersChanged {
      add { Safe(() => base.VerifiersChanged += value); }
      remove { Safe(() => base.VerifiersChanged -= value); }
    }
    public override void Clear() {
      Safe(() => base.Clear());
    }
    public override object DefaultCustomContext {
      get { return Safe(()=> base.DefaultCustomContext); }
      set { Safe(() => base.DefaultCustomContext = value); }
    }
    public override object VerifierProviderContext {
      get { return Safe(() => base.VerifierProviderContext); }
      set { Safe(() => base.VerifierProviderContext = value); }
    }
    public override ResourceManager ErrorsResourceManager {
      get { return Safe(() => base.ErrorsResourceManager); }
      set { Safe(() => base.ErrorsResourceManager = value); }
    }
    public override VerifierEngine.VerifierBatchInterceptor BatchInterceptor {
      get { return Safe(() => base.BatchInterceptor); }
      set { Safe(() => base.BatchInterceptor = value); }
    }
    public override VerifierOptions DefaultVerifierOptions {
      get { return Safe(() => base.DefaultVerifierOptions); }
      set { Safe(() => base.DefaultVerifierOptions = value); }
    }
    public override bool Enabled {
      get { return Safe(() => base.Enabled); }
      set { Safe(() => base.Enabled = value); }
    }
    public override void DiscoverVerifiers(Type type) {
      Safe(() => base.DiscoverVerifiers(type));
    }
    public override VerifierEngine.PropertyNameTranslator PropertyNameToDisplayNameTranslator {
      get { return Safe(()=> base.PropertyNameToDisplayNameTranslator); }
      set { Safe(() => base.PropertyNameToDisplayNameTranslator = value); }
    }
    public override void AddVerifier(Verifier verifier) {
      Safe(() => base.AddVerifier(verifier));
    }
    public override void RemoveVerifier(Verifier verifier) {
      Safe(() => base.RemoveVerifier(verifier));
    }
    /// <summary>
    /// The lock is held only while the reference is fetched; anything done with the returned list
    /// after that runs outside the lock.
    /// </summary>
    protected override IList<Verifier> Verifiers {
      //Warning: base.Verifiers returns the the list itself. That list is
      // managed by VerifierEngine with implicit threading assumptions.
      // As long as this class is the only consumer of base.Verifiers,
      // we can live with that. The list is not otherwise exposed.
      get { return Safe(()=> base.Verifiers); } 
    }
    protected override void OnVerifiersChanged(VerifiersChangedEventArgs args) {
      Safe(() => base.OnVerifiersChanged(args));
    }
    protected internal override void RegisterTrigger(Verifier verifier, TriggerItem trigger) {
      Safe(() => base.RegisterTrigger(verifier, trigger));
    }
    protected internal override void UnregisterTrigger(Verifier verifier, TriggerItem trigger) {
      Safe(() => base.UnregisterTrigger(verifier, trigger));
    }
    protected override IList<Verifier> GetAssociatedVerifiers(Type type, bool mustBeSorted) {
      return 
        Safe(() => base.GetAssociatedVerifiers(type, mustBeSorted));
    }
    protected override IList<Verifier> GetAssociatedVerifiers(TriggerItem triggerItem, bool mustBeSorted) {
      return 
        Safe(() => base.GetAssociatedVerifiers(triggerItem, mustBeSorted));
      
    }
    /// <summary>
    /// A constant needs no lock, so this is the one override not routed through Safe.
    /// </summary>
    protected override bool IsConcurrent { get { return true; } }

    /// <summary>
    /// The value is returned only after the finally block has run, so the lock is already released
    /// when the caller gets the result. If func throws, the lock is still released and the
    /// exception propagates unchanged.
    /// </summary>
    private T Safe<T>(Func<T> func) {
      bool lockTaken = false;
      try {
        // The ref overload sets lockTaken only once the monitor is actually acquired, so the
        // finally block never exits a lock this call does not hold.
        Monitor.Enter(_lock, ref lockTaken);
        return func();
      }
      finally {
        if (lockTaken) { Monitor.Exit(_lock); }
      }
    }
    /// <summary>
    /// Same pattern as the generic overload, for members that return nothing.
    /// </summary>
    private void Safe(Action action) {
      bool lockTaken = false;
      try {
        Monitor.Enter(_lock, ref lockTaken);
        action();
      }
      finally {
        if (lockTaken) { Monitor.Exit(_lock); }
      }
    }
  }
}
