/*
 * Holds per-session state: the persistent connection map and a session-wide reader/writer lock
 * taken by SessionScope.
 */
using System;
using FensaFen.Core;
using FensaFen.EntityModel;
using System.Threading;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// Holds a collection of 'PersistentConnections' for a particular SessionBundle.
  /// </summary>
  public class ServerSessionInfo {
    /// <summary>
    /// Recursion is allowed, so a thread that already holds the lock can enter it again without an
    /// exception.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim( System.Threading.LockRecursionPolicy.SupportsRecursion );

    internal ServerSessionInfo() {
      PersistentConnectionMap = new PersistentConnectionMap(this);
    }

    /// <summary>
    /// Each thread has its own current scope, which is null while the thread is outside any scope.
    /// </summary>
    [ThreadStatic] internal static SessionScope SessionScope;

    public PersistentConnectionMap PersistentConnectionMap { get; private set; }
    public ReaderWriterLockSlim SessionLock {
      get { return _lock; }
    }

  }
}
