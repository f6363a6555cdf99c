/*
 * Lets an object handle an event without the event source keeping that object alive.
 * WeakEventHandler stores only a WeakReference to the handler's target and an open delegate over
 * the handler's method, and exposes its own Invoke as the delegate to subscribe. MakeWeak builds
 * this wrapper by reflection, closed over the method's declaring type, and returns that delegate.
 * Once the target has been collected, the next raise calls the unregister callback.
 */
using System;
using System.Linq;
using System.Reflection;

namespace FensaFen.Core {
  /// <summary>
  /// A wrapper for a weak event handler that removes the referenced EventHandler from the subscribed event.
  /// </summary>
  /// <typeparam name="T">Any class</typeparam>
  /// <typeparam name="E">Must implement EventArgs</typeparam>
  public class WeakEventHandler<T, E> : IWeakEventHandler<E>
    where T : class
    where E : System.EventArgs {

    WeakReference _targetRef;
    OpenEventHandler _openHandler;
    EventHandler<E> _handler;
    UnregisterCallback<E> _unregister;

    public WeakEventHandler(EventHandler<E> eventHandler, UnregisterCallback<E> unregister) {
      _targetRef = new WeakReference(eventHandler.Target);
      // This is an open delegate: the target is passed on each call, so this wrapper holds no
      // strong reference to it.
      _openHandler = (OpenEventHandler)Delegate
          .CreateDelegate(typeof(OpenEventHandler), null, eventHandler.Method);
      _handler = Invoke;
      _unregister = unregister;
    }

    public void Invoke(object sender, E e) {
      T target = (T)_targetRef.Target;
      if (target != null) {
        _openHandler.Invoke(target, sender, e);
      } else {
        if (_unregister != null) {
          // Passes _handler, the delegate subscribers were given, so the callback can remove it;
          // nulling the callback makes this happen only once.
          _unregister(_handler);
          _unregister = null;
        }
      }
    }

    public EventHandler<E> Handler {
      get { return _handler; }
    }

    public static implicit operator EventHandler<E>(WeakEventHandler<T, E> weh) {
      return weh._handler;
    }

    private delegate void OpenEventHandler(T @this, object sender, E e);
  }

  public static class EventHandlerUtils {
    public static EventHandler<E> MakeWeak<E>(this EventHandler<E> eventHandler, UnregisterCallback<E> unregister)
      where E : System.EventArgs {
      if (eventHandler == null) throw new ArgumentNullException("eventHandler");
      if (eventHandler.Method.IsStatic || eventHandler.Target == null) {
        throw new ArgumentException("Only instance methods are supported.", "eventHandler");
      }
      // T has to be the method's declaring type for the open delegate built in the constructor to
      // bind.
      Type wehType = typeof(WeakEventHandler<,>).MakeGenericType(eventHandler.Method.DeclaringType, typeof(E));
      var ctor = wehType.GetConstructor(new Type[] { typeof(EventHandler<E>), typeof(UnregisterCallback<E>) });
      var wehObj = (IWeakEventHandler<E>)ctor.Invoke(new object[] { eventHandler, unregister });
      return wehObj.Handler;
    }
  }

}
