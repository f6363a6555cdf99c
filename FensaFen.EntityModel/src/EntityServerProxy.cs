/*
 * Routes entity server calls from an EntityManager to an IEntityServerContract and manages
 * notification callback subscriptions. CreateInstance hands out one cached proxy per combination
 * of data source extension, composition context, service key and distributed flag. It builds a
 * RemoteEntityServerProxy when the manager uses the distributed service, and the cache is emptied
 * whenever the composition host recomposes without error. Server calls go through ExecuteOnServer
 * and ExecFunc, which set the in-process server flag and retry when CheckConnection returns rather
 * than throws. The server contract and the callback manager are both created lazily on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  internal partial class EntityServerProxy : IEntityServerContract {
    #region ctor

    /// <summary>
    /// Limits ExecFunc to two invocations per call. A second attempt only happens when
    /// CheckConnection returns an exception instead of throwing.
    /// </summary>
    const int TryCount = 2; // retry count for server invocation

    protected IEntityServerContract _entityServer = null;
    private INotificationCallbackManager _callbackManager = null;

    static object __lock = new object();
    /// <summary>
    /// Shared by all EntityManagers, guarded by __lock in CreateInstance and keyed by the string
    /// built there.
    /// </summary>
    static Dictionary<string, EntityServerProxy> __proxyMap = new Dictionary<string, EntityServerProxy>();

    /// <summary>
    /// Subscribed once per type, so after each successful recomposition later CreateInstance calls
    /// build fresh proxies.
    /// </summary>
    static EntityServerProxy() {
      CompositionHost.Recomposed += CompositionHost_Recomposed;
    }

    public static EntityServerProxy CreateInstance(EntityManager em) {
      EntityServerProxy proxy;
      var extension = string.IsNullOrEmpty(em.DataSourceExtension) ? "Default" : em.DataSourceExtension;
      var composition = em.CompositionContext.Name == CompositionContext.Default.Name ? "" : em.CompositionContext.Name;
      var serviceKey = em.ServiceKey;
      // Example: extension "Sales", the default composition context and service key "A", without
      // the distributed service, give the key "Sales__A_0".
      var key = $"{extension}_{composition}_{serviceKey}_{(em.UsesDistributedEntityService ? 1 : 0)}";
      lock (__lock) {
        if (__proxyMap.TryGetValue(key, out proxy)) {
          return proxy;
        }
        if (em.UsesDistributedEntityService) {
          // The proxy receives the raw DataSourceExtension, not the "Default" substitute used only
          // for the key.
          proxy = new RemoteEntityServerProxy(em.DataSourceExtension, em.CompositionContext.Name, em.ServiceKey);
        } else {
          proxy = new EntityServerProxy(em.DataSourceExtension, em.CompositionContext.Name, em.ServiceKey, false);
        }
        __proxyMap.Add(key, proxy);
        TraceFns.WriteLine("Loaded " + proxy.GetType().FullName);
        return proxy;
      }
    }

    static object __lockCM = new object();
    private static void CompositionHost_Recomposed(object sender, RecomposedEventArgs e) {
      if (e.HasError) return;
      // Proxies already handed out stay in use by their holders; only later lookups miss the
      // cache.
      __proxyMap.Clear();
    }

    protected EntityServerProxy(string dataSourceExtension, string composistionContextName, string serviceKey, bool usesRemoteEntityService) {
      DataSourceExtension = dataSourceExtension;
      CompositionContextName = composistionContextName;
      UsesRemoteService = usesRemoteEntityService;
      ServiceKey = serviceKey;
    }

    /// <summary>
    /// Disposes the callback manager only if one was ever created.
    /// </summary>
    ~EntityServerProxy() {
      if (_callbackManager != null) {
        _callbackManager.Dispose();
      }
    }
    #endregion

    public virtual void Connect(ConnectAction action) {
    }

    public virtual void Disconnect() {
    }

    /// <summary>
    /// Resolves the in-process server from EntityService.LocalInstance once and reuses it for all
    /// later calls.
    /// </summary>
    protected internal virtual IEntityServerContract GetEntityServer() {
      if (_entityServer == null) {
        _entityServer = EntityService.LocalInstance.GetEntityServer(this.DataSourceExtension, this.CompositionContextName);
      }
      return _entityServer;
    }

    protected virtual Exception CheckConnection(Exception e) {
      // This implementation rethrows every failure, so the first error ends ExecFunc. An override
      // that returns an exception lets ExecFunc try again and finally throw what was returned.
      throw e;
    }

    #region Server methods
    public virtual SessionBundle Login(ILoginCredential credential) {
      return ExecuteOnServer(() => GetEntityServer().Login(credential));
    }

    public virtual SessionBundle LoginSession(Guid sessionKey) {
      return ExecuteOnServer(() => GetEntityServer().LoginSession(sessionKey));
    }

    public virtual bool Logout(SessionBundle bundle) {
      // Passes true so ExecFunc rethrows without retrying. Failures go to CheckConnection, and if
      // that returns instead of throwing, logout is reported as successful.
      return ExecuteOnServer(() => {
        try {
          return GetEntityServer().Logout(bundle);
        } catch (Exception e) {
          CheckConnection(e);
        }
        return true;
      }, true);
    }

    public virtual IdFixupWorkState GetRealIdMap(IdFixupWorkState workState) {
      return ExecuteOnServer(() => GetEntityServer().GetRealIdMap(workState));
    }

    public virtual DataQueryResultCollection Fetch(SessionBundle bundle, IEntityQuerySurrogate query) {
      return ExecuteOnServer(() => GetEntityServer().Fetch(bundle, query));
    }

    public virtual SaveWorkState SaveChanges(SaveWorkState workState) {
      return ExecuteOnServer(() => GetEntityServer().SaveChanges(workState));
    }

    public virtual InvokeServerMethodResult InvokeServerMethod(SessionBundle sessionBundle, ITypeWrapper entityManagerType,
      string typeName, string methodName, params object[] args) {

      // Passes true so ExecFunc does not retry. An exception returned by CheckConnection whose
      // type is named CommunicationException is wrapped with an explanation about return-type
      // serialization; any other is rethrown as is.
      return ExecuteOnServer(() => {
        Exception ex = null;
        try {
          return GetEntityServer().InvokeServerMethod(sessionBundle, entityManagerType, typeName, methodName, args);
        } catch (Exception e) {
          ex = CheckConnection(e);
          if (ex.GetType().Name == "CommunicationException") {
            throw new EntityServerException("An error occurred while communicating with the server.  A common cause for this error is a return type from the invoked method which is either not serializable or not marked as a known type.", ex);
          }
        }
        throw ex;
      }, true);
    }
    
    #endregion

    public void InitializeCallbackManager() {
      this.CallbackManager.Initialize();
    }

    public void RegisterCallback(SessionBundle sessionBundle, SubscribeWorkState workstate) {
      // Runs the subscription through ExecuteOnServer for its server flag and retry handling; the
      // 0 only satisfies the Func<T> signature.
      this.ExecuteOnServer(() => {
        this.CallbackManager.Subscribe(sessionBundle, workstate);
        return 0;
      });
     
    }
    
    /// <summary>
    /// Reads the backing field because the CallbackManager getter would create a manager and
    /// resolve a server just to unsubscribe.
    /// </summary>
    public void CancelCallback(UnsubscribeWorkState workstate) {
      if (_callbackManager == null) return;	// If calling CancelCallback and no subscriptions have ever been made, we have nothing to do

      CallbackManager.Unsubscribe(workstate);
    }

    #region Protected members

    protected INotificationCallbackManager CallbackManager { 
      get { 
        // The lock object is static, so creating callback managers is serialized across all
        // proxies.
        lock (__lockCM) {
          if (_callbackManager == null) {
            // Need to get the proxy to immediately 'lazily' create the IEntityServerContract at first use
            // So i can use it when the ctor of the callbackmanager kicks in just below
            IEntityServerContract entityServer = this.GetEntityServer();
            string serviceUrl = string.Empty;
            // Remote proxies pass their ServiceUri to the manager; in-process proxies pass an
            // empty URL.
            if (this.UsesRemoteService) {
              serviceUrl = (this as RemoteEntityServerProxy).ServiceUri;
            }
            _callbackManager = new NotificationCallbackManager(entityServer, serviceUrl, ServiceKey);
          }
        }
        return _callbackManager;
      }
    }

    protected string DataSourceExtension { get; private set; }

    protected string CompositionContextName { get; private set; }

    protected bool UsesRemoteService { get; private set; }

    protected string ServiceKey { get; private set; }
    #endregion

    #region Private members
    // Executes on server if and only if in same process



    private T ExecuteOnServer<T>(Func<T> func, bool funcWillHandleException = false) {
      // In-process calls run inside a BooleanUsingBlock built from the IsExecutingOnServer setter,
      // true and the flag's current value. Remote proxies call the function directly.
      if (IsRemote) return ExecFunc(func, funcWillHandleException);

      using (new BooleanUsingBlock(b => FensaFenApplication.IsExecutingOnServer = b, true, FensaFenApplication.IsExecutingOnServer)) {
        return ExecFunc(func, funcWillHandleException);
      }
    }

    private T ExecFunc<T>(Func<T> func, bool funcWillHandleException) {
      Exception exception = null;
      // Each failure passes through CheckConnection. If both attempts fail and CheckConnection
      // returns each time, the exception from the last attempt is thrown.
      for (int i = 0; i < EntityServerProxy.TryCount; i++) {
        try {
          return func.Invoke();
        } catch (Exception e) {
          if (funcWillHandleException) {
            throw;
          }
          exception = CheckConnection(e);
        }
      }
      throw exception;
    }

    private bool IsRemote {
      get { return this is RemoteEntityServerProxy; }
    }
    #endregion
  }
}
