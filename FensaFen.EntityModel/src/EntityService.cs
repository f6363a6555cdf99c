/*
 * Provides the in-process entity service. The first read of LocalInstance creates a single
 * instance under a shared static lock. That instance's constructor fires the application's startup
 * hook with the current configuration, and Dispose fires the matching shutdown hook.
 * GetEntityServer hands out one server object per pair of data source extension and composition
 * context, creating it by reflection on first request and caching it in a per-instance map guarded
 * by the same lock.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Transactions;
using System.Diagnostics.CodeAnalysis;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  internal partial class EntityService : IEntityService {

    #region Ctors and InitializeForm

    protected EntityService() {
      EntityServiceApplication.OnServiceStartup(null, new ServiceStartupEventArgs(FensaFenConfig.Instance));
    }

    #endregion

    #region Dispose Pattern

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool isDisposing) {
      if (isDisposing)
        EntityServiceApplication.OnServiceShutdown(null, EventArgs.Empty);
    }
    #endregion

    #region Static Members

    /// <summary>
    /// Uses double-checked locking: the unlocked read avoids locking once an instance exists, and
    /// the check repeated inside the lock stops two racing threads from both constructing it and
    /// firing startup twice.
    /// </summary>
    internal static IEntityService LocalInstance {
      get {
        if (__localInstance != null)
          return __localInstance;
        try {
          lock (__lock) {
            if (__localInstance != null)
              return __localInstance;
            __localInstance = new EntityService();
            TraceFns.WriteLine("Created local EntityService");
            return __localInstance;
          }
        } catch (EntityServerException) {
          throw;
        } catch (Exception e) {
          // Any other failure, including one thrown by the startup hook, is wrapped so callers
          // only see EntityServerException.
          throw new EntityServerException(e.Message, e, PersistenceOperation.Other, PersistenceFailure.Other);
        }
      }
    }

    #endregion

    #region Static Members

    public static EntityServiceApplication EntityServiceApplication {
      get { return FensaFen.EntityModel.EntityServiceApplication.Instance; }
    }

    #endregion

    #region IEntityService Members

    public virtual IEntityServerContract GetEntityServer(string dataSourceExtension, string compositionContextName) {
      lock (__lock) {
        // For example, an empty extension with a null or default-named context maps to the single
        // DefaultServerName key, while extension "x" with context "c" gives "x:c".
        string key = dataSourceExtension + ":" + compositionContextName;
        if (string.IsNullOrEmpty(dataSourceExtension)) {
          if (string.IsNullOrEmpty(compositionContextName) || compositionContextName == CompositionContext.Default.Name) {
            key = DefaultServerName;
          }
        }

        IEntityServerContract server;
        if (_entityServerMap.TryGetValue(key, out server)) return server;
        var serverType = InternalFns.GetFensaFenType("FensaFen.EntityModel.Server.EntityServer", true);
        server = (IEntityServerContract) Activator.CreateInstance(serverType, dataSourceExtension,
          compositionContextName);
        _entityServerMap[key] = server;
        return server;
      }
    }


    public virtual ServiceNameInfo GetEntityServerName(string dataSourceExtension, string compositionContextName) {
      return null;
    }

    public virtual bool Ping() {
      return true;
    }

    #endregion

    #region Private Members

    protected static object __lock = new object();
    protected const string DefaultServerName = "[DefaultServer]";

    private readonly Dictionary<string, IEntityServerContract> _entityServerMap = new Dictionary<string, IEntityServerContract>();
    protected static IEntityService __localInstance;

    #endregion

  }
}
