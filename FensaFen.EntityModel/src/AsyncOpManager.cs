/*
 * Tracks running async operations by their user state. A state has an entry while its operation
 * runs. Once the entry is removed, by cancelling or by finishing, IsAsyncOpCancelled reports true
 * for that state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace FensaFen.EntityModel {
  internal class AsyncOpManager {

    private Dictionary<object, AsyncOperation> _asyncOpMap = new Dictionary<object, AsyncOperation>();

    public AsyncOpManager(EntityManager mgr) {
    }

    public AsyncOperation CreateAsyncOp(object userState) {
      var asyncOp = AsyncOperationManager.CreateOperation(userState);
      lock (((ICollection)_asyncOpMap).SyncRoot) {
        // The map is keyed by user state, so a reused state is rejected rather than overwriting
        // the entry of an operation still running.
        if (_asyncOpMap.ContainsKey(userState)) {
          throw new ArgumentException("UserState parameter must be unique for each async call.", "userState");
        }
        _asyncOpMap[userState] = asyncOp;
      }
      return asyncOp;
    }

    public bool IsAsyncOpCancelled(object userState) {
      bool result;
      lock (((ICollection)_asyncOpMap).SyncRoot) {
        // Cancellation means the entry is absent, so a state that was never registered, or has
        // already finished, also reads as cancelled.
        result = !_asyncOpMap.ContainsKey(userState);
      }
      return result;
    }

    public void CancelAsync(object userState) {
      lock (((ICollection)_asyncOpMap).SyncRoot) {
        _asyncOpMap.Remove(userState);
      }
    }
    
    public void RemoveAsyncOp(object userState) {
      lock (((ICollection)_asyncOpMap).SyncRoot) {
        _asyncOpMap.Remove(userState);
      }
    }

    public void ThreadingMessage() {

    }

  }
}
