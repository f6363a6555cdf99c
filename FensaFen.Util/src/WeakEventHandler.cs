using System;
using System.ComponentModel;
using System.Reflection;

namespace FensaFen.Util {
  /// <summary>
  /// An event handler that holds its target weakly, so a subscription does not keep the subscriber
  /// alive. Once the target is collected, the next event unhooks the handler from the named events
  /// of the sender. Converts implicitly to the delegate type it stands for.
  /// </summary>
  public class WeakEventHandler<TDelegate, TArgs> where TDelegate : class where TArgs : EventArgs {

    public WeakEventHandler(TDelegate pHandler, params string[] pEventNames) {
      var handler = (Delegate)(object)pHandler;
      mTargetRef = handler.Target == null ? null : new WeakReference(handler.Target);
      mMethod = handler.Method;
      mStaticHandler = handler.Target == null ? handler : null;
      mEventNames = pEventNames ?? new string[0];
      mDelegate = (TDelegate)(object)Delegate.CreateDelegate(typeof(TDelegate), this,
        typeof(WeakEventHandler<TDelegate, TArgs>).GetMethod("Invoke"));
    }

    /// <summary>Calls the target if it is still alive; otherwise unhooks this handler from the sender.</summary>
    public void Invoke(object pSender, TArgs pArgs) {
      if (mStaticHandler != null) {
        mStaticHandler.DynamicInvoke(pSender, pArgs);
        return;
      }
      var target = mTargetRef.Target;
      if (target != null) {
        mMethod.Invoke(target, new object[] { pSender, pArgs });
        return;
      }
      if (pSender == null) return;
      foreach (var eventName in mEventNames) {
        var eventInfo = pSender.GetType().GetEvent(eventName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (eventInfo != null) eventInfo.RemoveEventHandler(pSender, (Delegate)(object)mDelegate);
      }
    }

    public TDelegate Handler { get { return mDelegate; } }

    public static implicit operator TDelegate(WeakEventHandler<TDelegate, TArgs> pHandler) {
      return pHandler == null ? null : pHandler.mDelegate;
    }

    private readonly WeakReference mTargetRef;
    private readonly MethodInfo mMethod;
    private readonly Delegate mStaticHandler;
    private readonly string[] mEventNames;
    private readonly TDelegate mDelegate;
  }

  /// <summary>
  /// A weak <see cref="PropertyChangedEventHandler"/> for the PropertyChanged event.
  /// </summary>
  public class PropertyChangedWeakEventHandler : WeakEventHandler<PropertyChangedEventHandler, PropertyChangedEventArgs> {
    public PropertyChangedWeakEventHandler(PropertyChangedEventHandler pHandler) : base(pHandler, "PropertyChanged") { }
  }
}
