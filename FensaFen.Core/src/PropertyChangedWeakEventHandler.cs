using System;
using System.ComponentModel;

namespace FensaFen.Core {
  /// <summary>
  /// A <see cref="PropertyChangedEventHandler"/> that holds its target (of type T) weakly, as
  /// <see cref="WeakEventHandler{T,E}"/> does for <see cref="EventHandler{E}"/>: once the target is
  /// collected the handler does nothing and calls the unregister callback, if any.
  /// </summary>
  internal class PropertyChangedWeakEventHandler<T> where T : class {

    WeakReference _targetRef;
    OpenEventHandler _openHandler;
    PropertyChangedEventHandler _handler;
    PropertyChangedUnregisterCallback _unregister;

    public PropertyChangedWeakEventHandler(PropertyChangedEventHandler eventHandler, PropertyChangedUnregisterCallback unregister) {
      _targetRef = new WeakReference(eventHandler.Target);
      _openHandler = (OpenEventHandler)Delegate
          .CreateDelegate(typeof(OpenEventHandler), null, eventHandler.Method);
      _handler = Invoke;
      _unregister = unregister;
    }

    public void Invoke(object sender, PropertyChangedEventArgs e) {
      T target = (T)_targetRef.Target;
      if (target != null) {
        _openHandler.Invoke(target, sender, e);
      } else {
        if (_unregister != null) {
          _unregister(_handler);
          _unregister = null;
        }
      }
    }

    public PropertyChangedEventHandler Handler {
      get { return _handler; }
    }

    public static implicit operator PropertyChangedEventHandler(PropertyChangedWeakEventHandler<T> weh) {
      return weh._handler;
    }

    private delegate void OpenEventHandler(T @this, object sender, PropertyChangedEventArgs e);
  }
}
