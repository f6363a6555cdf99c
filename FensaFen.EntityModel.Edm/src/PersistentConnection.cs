/*
 * Holds one database connection per session and data source key, kept across units of work. A
 * write lock serialises its use between threads. Lock enters that lock and registers the
 * connection with the thread's SessionScope, whose dispose calls UnlockAtScopeCompletion. Close
 * releases the underlying connections.
 */
using System;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Threading;
using FensaFen.EntityModel;
using FensaFen.EntityModel.Edm;

namespace FensaFen.EntityModel.Edm {
  public class PersistentConnection {
    public PersistentConnection(ServerSessionInfo sessionInfo, string dataSourceKeyName) {
      this.ParentSessionInfo = sessionInfo;
      this.DataSourceKeyName = dataSourceKeyName;
    }

    public String DataSourceKeyName { get; private set; }
    public ServerSessionInfo ParentSessionInfo { get; private set; }
    private EntityConnection _entityConnection;
    public EntityConnection EntityConnection {
      get { return _entityConnection; }
      internal set { _entityConnection = value; }
    }

    public DbConnection DbConnection {
      // Returns the entity connection's store connection when one is set; the assigned
      // DbConnection is returned only while no entity connection exists.
      get { return _entityConnection != null ? _entityConnection.StoreConnection : _dbConnection; }
      set { _dbConnection = value; }
    }
    private ReaderWriterLockSlim _locker = new ReaderWriterLockSlim();
    private volatile bool _writeLockTaken;
    public bool IsLocked {
      // True while a thread holds the write lock or another thread is waiting for it.
      get { return _locker.WaitingWriteCount > 0 || _writeLockTaken; }
    }

    private DbConnection _dbConnection;

    public bool Lock() {
      // We do not recount for reentrance in this instance
      if (_locker.IsWriteLockHeld) { return false; }
      var hasCurrentScope = ServerSessionInfo.SessionScope != null;
      if (!hasCurrentScope) {
        throw new InvalidOperationException("You cannot lock a PersistentConnection unless you are inside of a SessionScope.");
      }
      // Blocks until any other thread's scope releases the connection.
      _locker.EnterWriteLock();
      _writeLockTaken = true;
      ServerSessionInfo.SessionScope.AddPersistentConnection(this);
      return true;
    }
    internal void UnlockAtScopeCompletion() {
      _writeLockTaken = false;
      // Must run on the thread that entered the lock, as ReaderWriterLockSlim requires.
      _locker.ExitWriteLock();
    }

    internal void Close() {
      if (_entityConnection != null) {
        _entityConnection.Close();
        // When the entity connection wraps the same DbConnection, both fields are cleared so that
        // connection is not closed twice. A different DbConnection is closed separately below.
        if (_entityConnection.StoreConnection.Equals(_dbConnection)) {
          _dbConnection = null;
          _entityConnection = null;
        } else {
          _entityConnection = null;
        }
      } 
      if (_dbConnection != null) {
        _dbConnection.Close();
        _dbConnection = null;
      }
    }
  }
}
