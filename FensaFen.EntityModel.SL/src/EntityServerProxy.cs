/*
 * Client-side gateway for entity server calls. CreateInstance hands out one shared proxy per data
 * source extension, composition context and local/remote mode, and each contract method forwards
 * to the server returned by GetEntityServer, which remote subclasses override along with
 * CheckConnection. Most calls are attempted up to TryCount times. After each failure
 * CheckConnection either throws at once or returns the exception to allow another attempt, and the
 * last returned exception is thrown when attempts run out. Notification callbacks go through a
 * callback manager that is created lazily by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core.Composition;
using FensaFen.Core;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel {
  internal class EntityServerProxy : IEntityServerContract {

    /// <summary>
    /// With the value 2, a call is made at most twice, and a failure on the second attempt ends the
    /// loop.
    /// </summary>
    private const Int32 TryCount = 2;   // NOTE: this is the number of times a service call is made to the server if the first attempt fails.

    #region Static methods

    /// <summary>
    /// Any recomposition empties the proxy cache, so the next CreateInstance builds fresh proxies
    /// against the new composition.
    /// </summary>
    static EntityServerProxy() {
      CompositionHost.Recomposed += new EventHandler(CompositionHost_Recomposed);
    }

    private static void CompositionHost_Recomposed(object sender, EventArgs e) {
      __proxyMap.Clear();
    }

    public static EntityServerProxy CreateInstance(EntityManager em) {

       lock (__lock) {
        EntityServerProxy proxy;
        var dse = String.IsNullOrEmpty(em.DataSourceExtension) ? "Default" : em.DataSourceExtension;
        var cc = em.CompositionContext.Name == CompositionContext.Default.Name ? "" : "_" + em.CompositionContext.Name;
        // Example: an empty extension, the default context and the remote service give key
        // "Default1"; extension "Dev" in a context named "Test" with the local service gives
        // "Dev_Test0".
        String key = String.Format("{0}{1}{2}", dse, cc, em.UsesDistributedEntityService ? 1 : 0);
        // Lookup and insertion both happen under __lock, so concurrent callers receive the same
        // instance for a key.
        if (__proxyMap.TryGetValue(key, out proxy)) return proxy;
        if (em.UsesDistributedEntityService) {
          // The proxy receives the raw extension, which may be null or empty; "Default" appears
          // only in the cache key.
          proxy = new RemoteEntityServerProxy(em.DataSourceExtension, em.CompositionContext.Name);
        } else {
          proxy = new EntityServerProxy(em.DataSourceExtension, em.CompositionContext.Name, false);
        }
        __proxyMap.Add(key, proxy);
        TraceFns.WriteLine("Loaded " + proxy.GetType().FullName);
        return proxy;
      }
    }

    #endregion

    #region Ctor, ~dtor

    protected EntityServerProxy(string dataSourceExtension, String composistionContextName, bool usesRemoteEntityService) {
      this.DataSourceExtension = dataSourceExtension;
      this.CompositionContextName = composistionContextName;
      this.UsesRemoteService = usesRemoteEntityService;
    }

    /// <summary>
    /// Disposes the callback manager only if one was ever created; the entity server client is not
    /// touched here.
    /// </summary>
    ~EntityServerProxy() {
      if (_callbackManager != null) { ((IDisposable)_callbackManager).Dispose(); }
    }

    #endregion

    #region Connect Disconnect 
    /// <summary>
    ///   Shadow methods for connecting and disconnecting from the EntityService on the client.
    ///   These methods are overriden only by RemoteEntityServerProxy which require overt 
    ///   connection and disconnection to entity service.
    /// </summary>
    public virtual void Connect (ConnectAction action) { }
    public virtual void Disconnect (  ) { }
    #endregion

    /// <summary>
    /// Returns null here; subclasses return the actual server contract. CallbackManager also calls
    /// this before creating the manager.
    /// </summary>
    protected internal virtual IEntityServerContract GetEntityServer() {
      return null;
    }

    /// <summary>
    /// Contract used by every retry loop: throwing ends the call with that exception, while
    /// returning lets the loop try again and remembers the returned exception. This base version
    /// always throws, so no retry happens.
    /// </summary>
    protected virtual Exception CheckConnection(Exception e) {
      throw e;
    }

    // IEntityServerContract methods.

    public virtual SessionBundle Login(ILoginCredential credential) {
      Exception thrownException = null;
      // Example with TryCount 2: a first failure that CheckConnection returns leads to a second
      // call; if that also fails and is returned, the loop ends and that second exception is
      // thrown.
      for (int i = 0; i < TryCount; i++) {
        try {
          return GetEntityServer().Login(credential);
        } catch (Exception e) {
          thrownException = CheckConnection(e);
          continue;
        }
      }
      throw thrownException;
    }
    public virtual SessionBundle LoginSession(Guid sessionKey) {
      Exception thrownException = null;
      for (int i = 0; i < TryCount; i++) {
        try {
          return GetEntityServer().LoginSession(sessionKey);
        } catch (Exception e) {
          thrownException = CheckConnection(e);
          continue;
        }
      }
      throw thrownException;
    }

    /// <summary>
    /// Not retried. If CheckConnection returns instead of throwing, the failure is swallowed and
    /// Logout reports true.
    /// </summary>
    public virtual bool Logout(SessionBundle bundle) {
      try {
        return GetEntityServer().Logout(bundle);
      } catch (Exception e) {
        this.CheckConnection(e);
      }
      return true;
    }

    public virtual IdFixupWorkState GetRealIdMap(IdFixupWorkState workState) {
      Exception thrownException = null;
      for (int i = 0; i < TryCount; i++) {
        try {
          return GetEntityServer().GetRealIdMap(workState);
        } catch (Exception e) {
          thrownException = CheckConnection(e);
          continue;
        }
      }
      throw thrownException;
    }

    public virtual DataQueryResultCollection Fetch(FensaFen.EntityModel.SessionBundle bundle, IEntityQuerySurrogate query) {
      Exception thrownException = null;
      for (int i = 0; i < TryCount; i++) {
        try {
          return GetEntityServer().Fetch(bundle, query);
        } catch (Exception e) {
          thrownException = CheckConnection(e);
          continue;
        }
      }
      throw thrownException;
    }

    public virtual FensaFen.EntityModel.SaveWorkState SaveChanges(FensaFen.EntityModel.SaveWorkState workState) {
      Exception thrownException = null;
      for (int i = 0; i < TryCount; i++) {
        try {
          return GetEntityServer().SaveChanges(workState);
        } catch (Exception e) {
          thrownException = CheckConnection(e);
          continue;
        }
      }
      throw thrownException;
    }

    public virtual FensaFen.EntityModel.InvokeServerMethodResult InvokeServerMethod(FensaFen.EntityModel.SessionBundle sessionBundle,
      ITypeWrapper entityManagerType, String typeName, String methodName, params object[] args) {
      Exception thrownException = null;
      for (int i = 0; i < TryCount; i++) {
        try {
          return this.GetEntityServer().InvokeServerMethod(sessionBundle, entityManagerType, typeName, methodName, args);
        } catch (Exception e) {
          thrownException = this.CheckConnection(e);
          // Compared by type name. Such a returned error is not retried but is thrown at once,
          // wrapped with an explanatory message.
          if (thrownException.GetType().Name == "CommunicationException") {
            throw new EntityServerException("An error occurred while communicating with the server.  A common cause for this error is a return type from the invoked method which is either not serializable or not marked as a known type.", thrownException);
          }
          continue;
        }
      }
      throw thrownException;
    }

    /// <summary>
    /// Reading CallbackManager creates the manager if needed before Initialize is called on it.
    /// </summary>
    public void InitializeCallbackManager() {
      CallbackManager.Initialize();
    }

    /// <summary>
    /// Retried like the server calls; a failure while lazily creating the manager, such as a
    /// missing push assembly, also passes through CheckConnection.
    /// </summary>
    public void RegisterCallback(SessionBundle sessionBundle, SubscribeWorkState workstate) {
      Exception thrownException = null;
      for(int i = 0; i < TryCount; i++) {
        try {
          CallbackManager.Subscribe(sessionBundle, workstate);
          return;
        } catch(Exception e) {
          thrownException = CheckConnection(e);
          continue;
        }
      }
      throw thrownException;
    }

    public void CancelCallback(UnsubscribeWorkState workstate) {
      // Returns when no manager was created, so cancelling never triggers creation of one.
      if (_callbackManager == null) return;
      CallbackManager.Unsubscribe(workstate);
    }

    /// <summary>
    /// Created at most once, under __lockCM.
    /// </summary>
    protected INotificationCallbackManager CallbackManager {
      get {
        lock (__lockCM) {
          if (_callbackManager == null) {
            // Called for its side effect: on the remote proxy this creates the client and sets
            // ServiceUri, which is read on the next lines.
            GetEntityServer();
            var uri = String.Empty;
            // Local proxies pass an empty URI to the manager.
            if (this.UsesRemoteService) { uri = ((RemoteEntityServerProxy)this).ServiceUri; }
            var callbackManagerAssembly =
              InternalFns.GetFensaFenAssembly("FensaFen.EntityModel.Push.SL", false);
            // A null result means the assembly was not found and is turned into an explanatory
            // exception.
            if (callbackManagerAssembly == null) {
              throw new FensaFenException(
                "The assembly 'FensaFen.EntityModel.Push.SL' must be included in your XAP to use the NotificationService from Silverlight.  This assembly was not found.");
            }
            var callbackManagerType =
              callbackManagerAssembly.GetType("FensaFen.EntityModel.NotificationCallbackManager");
            // The manager type is instantiated with the URI string as its single constructor
            // argument.
            _callbackManager = (INotificationCallbackManager)Activator.CreateInstance(callbackManagerType, new object[] { uri });
          }
          return _callbackManager;
        }
      }
    }

    #region Static fields

    private static Object __lock = new Object();
    /// <summary>
    /// Keyed as built in CreateInstance and cleared on recomposition.
    /// </summary>
    private static Dictionary<string, EntityServerProxy> __proxyMap = new Dictionary<string, EntityServerProxy>();
    private static Object __lockCM = new Object();
    #endregion

    #region Private/protected fields

    protected IEntityServerContract _entityServer;
    private INotificationCallbackManager _callbackManager;

    #endregion

    #region Private/protected properties

    protected string DataSourceExtension { get; set; }
    protected string CompositionContextName { get; set; }
    protected bool UsesRemoteService { get; set; }

    #endregion
  }
}
