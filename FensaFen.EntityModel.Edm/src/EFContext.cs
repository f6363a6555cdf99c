/*
 * Wraps an ObjectContext for one unit of work and ties it to the session's persistent connection
 * when that setting is on. Construction either locks the session's connection for the data source
 * or opens the context's own connection. Dispose disposes the context and detaches ObjectContext
 * handlers from the persistent connection's StateChange event.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Remoting.Messaging;
using System.Security.Permissions;
using System.Threading;
using FensaFen.Core;
using FensaFen.EntityModel;

namespace FensaFen.EntityModel.Edm {
  internal class EFContext : IDisposable {

    public EFContext(ObjectContext objectContext, IDataSourceKey dsKey) {
      _objectContext = objectContext;

      // DbKey keys never use persistent connections. The connection is looked up by key name and
      // locked, which requires an active SessionScope on this thread; it is unlocked when that
      // scope is disposed, not here.
      if (FensaFenConfig.Instance.ObjectServer.ServerSettings.UsePersistentDbConnectionPerSession &&
        !(dsKey is DbKey)){
        _connection = SessionBundle.CurrentSessionBundle.GetServerSessionInfo().PersistentConnectionMap[dsKey.Name];
        _wasLocked = _connection.Lock();
      } else {
        // This is an exact type match, so subclasses of EdmKey do not open the connection here.
        if (dsKey.GetType() == typeof(EdmKey)) {
          _objectContext.Connection.Open();
        }
      }

    }

    public void Dispose() {
      _objectContext.Dispose();
      if (FensaFenConfig.Instance.ObjectServer.ServerSettings.UsePersistentDbConnectionPerSession && _connection != null) {
        CheckEntityConnection(_connection.EntityConnection);
      }
    }

    private void CheckEntityConnection(EntityConnection ec) {
      const String mName = "_stateChangeEventHandler";
      // Reads the private delegate field of DbConnection by reflection, since the event does not
      // expose its invocation list. Mono's DbConnection names the field after the event.
      var fi = typeof(DbConnection).GetField(mName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
        ?? typeof(DbConnection).GetField("StateChange", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
      
      // Every handler whose target is an ObjectContext is removed, so the long-lived connection
      // stops referencing disposed contexts through its event.
      var mDelegate = (MulticastDelegate)fi.GetValue(ec);
      if (mDelegate != null) {
        var list = mDelegate.GetInvocationList();
        list.ForEach(handler => {
          var ourContext = handler.Target as ObjectContext;
          if (ourContext != null) {
            ec.StateChange -= handler as StateChangeEventHandler;
          }
        });
      }
    }

    private bool _wasLocked;
    private PersistentConnection _connection;
    private ObjectContext _objectContext;

  }
}
