using System;

namespace FensaFen.Core {
  /// <summary>
  /// Used by the WeakEventHandler to unregister itself.
  /// </summary>
  public delegate void UnregisterCallback<E>(EventHandler<E> eventHandler) where E : System.EventArgs;

  /// <summary>
  /// PropertyChangedEventHandler is not an EventHandler&lt;E&gt;, so UnregisterCallback&lt;E&gt;
  /// cannot carry it.
  /// </summary>
  internal delegate void PropertyChangedUnregisterCallback(System.ComponentModel.PropertyChangedEventHandler h);

}
