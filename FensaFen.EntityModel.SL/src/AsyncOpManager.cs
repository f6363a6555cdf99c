/*
 * Keeps a lock-guarded map from user-state tokens to the AsyncOperation of each operation in
 * flight. Cancellation is expressed only by removing a token, so IsAsyncOpCancelled reports true
 * for any absent token, including one already completed or never registered. The constructor
 * ignores its manager argument.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace FensaFen.EntityModel {
  internal class AsyncOpManager {
    public AsyncOpManager(EntityManager mgr) {
    }
    public AsyncOperation CreateAsyncOp(object userState) {
      var asyncOp = AsyncOperationManager.CreateOperation(userState);
      lock (((System.Collections.ICollection)_asyncOpMap).SyncRoot) {
        // Throws when the token is already registered, so two operations cannot share one user
        // state.
        if (_asyncOpMap.ContainsKey(userState))
          throw new ArgumentException("UserState parameter must be unique for each async call.", "userState");
        _asyncOpMap[userState] = asyncOp;
      }
      return asyncOp;
    }

    public Boolean IsAsyncOpCancelled(object userState) {
      lock (((System.Collections.ICollection)_asyncOpMap).SyncRoot) {
        return !_asyncOpMap.ContainsKey(userState);
      }
    }
    /// <summary>
    /// Does the same removal as RemoveAsyncOp; a running processor sees the missing key at its next
    /// check and ends as cancelled.
    /// </summary>
    public void CancelAsync(object userState) {
      lock (((System.Collections.ICollection)_asyncOpMap).SyncRoot) {
        _asyncOpMap.Remove(userState);
      }
    }

    public void RemoveAsyncOp(object userState) {
      lock (((System.Collections.ICollection)_asyncOpMap).SyncRoot) {
        _asyncOpMap.Remove(userState);
      }
    }

    public void ThreadingMessage() {
    }

    private Dictionary<object, AsyncOperation> _asyncOpMap = new Dictionary<object, AsyncOperation>();
  }
}
