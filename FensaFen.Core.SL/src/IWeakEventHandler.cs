/*
 * Exposes the EventHandler delegate that a weak event wrapper gives to subscribers.
 */
using System;

namespace FensaFen.Core {

  public interface IWeakEventHandler<E> where E : System.EventArgs {
    EventHandler<E> Handler { get; }
  }

}
