/*
 * Marks a region of work on one thread that uses the session's persistent connections, holding the
 * session lock in shared or exclusive mode for its lifetime. The outermost scope on a thread
 * registers itself as the thread's current scope and collects each connection locked inside it. On
 * dispose it unlocks those connections and releases the session lock, while nested scopes do
 * nothing. It must be disposed on the thread that created it.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Internal;
using System.Linq;
using System.Threading;
using FensaFen.Core;
using FensaFen.EntityModel;

namespace FensaFen.EntityModel.Edm {
  public class SessionScope : IDisposable {
    private ServerSessionInfo _sessionInfo;
    private bool _isNestedScope;
    private PersistentConnectionSessionType _sessionType;
    private ReaderWriterLockSlim _sessionLock;

    private HashSet<PersistentConnection> _persistentConnections;

    public SessionScope(PersistentConnectionSessionType sessionType) {

      if (FensaFen.Core.FensaFenConfig.Instance.ObjectServer.ServerSettings.UsePersistentDbConnectionPerSession) {
        // An inner scope on the same thread neither locks nor registers, and its dispose returns
        // early.
        if (ServerSessionInfo.SessionScope != null) {
          _isNestedScope = true;
          return;
        }

        _sessionType = sessionType;
        _sessionInfo = SessionBundle.CurrentSessionBundle.GetServerSessionInfo();
        _sessionLock = _sessionInfo.SessionLock;
        // Shared takes a read lock so that several scopes can run together; Exclusive takes the
        // write lock and waits for all of them.
        if (_sessionType == PersistentConnectionSessionType.Shared) {
          _sessionLock.EnterReadLock();
        } else if(_sessionType == PersistentConnectionSessionType.Exclusive) {
          _sessionLock.EnterWriteLock();
        }
        ServerSessionInfo.SessionScope = this;
      }

    }

    void IDisposable.Dispose() {
      // Also returns when the persistent-connection setting was off, since the lock field is then
      // never set.
      if (_sessionLock == null || _isNestedScope) return;

      ServerSessionInfo.SessionScope = null;
      // A Server scope holds no session lock, only the connections locked inside it.
      if (_sessionType == PersistentConnectionSessionType.Shared) {
        UnlockAllConnectionsOnCurrentThread();
        _sessionLock.ExitReadLock();
      } else if (_sessionType == PersistentConnectionSessionType.Exclusive) {
        UnlockAllConnectionsOnCurrentThread();
        _sessionLock.ExitWriteLock();
      } else {
        UnlockAllConnectionsOnCurrentThread();
      }
    }

    private void UnlockAllConnectionsOnCurrentThread() {
      if (_persistentConnections != null) {
        _persistentConnections.ForEach(c => c.UnlockAtScopeCompletion());
      }
    }

    internal IEnumerable<PersistentConnection> PersistentConnections {
      get {
        // Returns a copy, so later additions do not affect callers iterating it.
        return _persistentConnections == null ? Enumerable.Empty<PersistentConnection>() : _persistentConnections.ToList();
      }
    }

    /// <summary>
    /// The set ignores a repeated add, so each connection is unlocked only once at dispose.
    /// </summary>
    internal void AddPersistentConnection(PersistentConnection connection) {
      if (_persistentConnections == null) {
        _persistentConnections = new HashSet<PersistentConnection>();
      }
      _persistentConnections.Add(connection);
    }

  }
}
