using System;
using System.ComponentModel;

namespace FensaFen.EntityModel {

  /// <summary>
  /// A <see cref="PropertyChangedEventHandler"/> that holds its subscriber of type T only weakly, so
  /// that subscribing does not keep the subscriber alive; once the subscriber is collected the next
  /// raise calls the unregister callback (if any) instead.
  /// </summary>
  /// <typeparam name="T">The type that declares the handler method.</typeparam>
  public class PropertyChangedWeakEventHandler<T> where T : class {

    private WeakReference _targetRef;
    private OpenEventHandler _openHandler;
    private PropertyChangedEventHandler _handler;
    private Action<PropertyChangedEventHandler> _unregister;

    /// <summary>
    /// Wraps an instance method of T.
    /// </summary>
    public PropertyChangedWeakEventHandler(PropertyChangedEventHandler eventHandler, Action<PropertyChangedEventHandler> unregister) {
      _targetRef = new WeakReference(eventHandler.Target);
      _openHandler = (OpenEventHandler)Delegate.CreateDelegate(typeof(OpenEventHandler), null, eventHandler.Method);
      _handler = Invoke;
      _unregister = unregister;
    }

    /// <summary>
    /// Calls the handler on the subscriber while it is alive.
    /// </summary>
    public void Invoke(object sender, PropertyChangedEventArgs e) {
      var target = (T)_targetRef.Target;
      if (target != null) {
        _openHandler(target, sender, e);
      } else if (_unregister != null) {
        _unregister(_handler);
        _unregister = null;
      }
    }

    /// <summary>
    /// The delegate to subscribe and unsubscribe.
    /// </summary>
    public PropertyChangedEventHandler Handler {
      get { return _handler; }
    }

    /// <summary>
    /// Converts to the delegate that is subscribed.
    /// </summary>
    public static implicit operator PropertyChangedEventHandler(PropertyChangedWeakEventHandler<T> weh) {
      return weh._handler;
    }

    private delegate void OpenEventHandler(T @this, object sender, PropertyChangedEventArgs e);
  }
}
