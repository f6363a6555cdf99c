/*
 * Holds one client-side proxy per data source extension and remote/local setting, and routes
 * persistence calls through it to the server. CreateInstance builds the proxy from the configured
 * communications technology, either a WCF proxy loaded by type name or a Remoting proxy, and
 * caches it in a shared static map so later managers with the same settings reuse it. Each public
 * IPersistenceServer method forwards to an abstract Core method that a subclass implements. Login,
 * SetSubscriberCompanyId, CheckDataSourceKey, GetRealIdMap, Fetch, SaveChanges and
 * InvokeServerMethod try up to TryCount times, log every failure, and throw whatever
 * CheckConnection returned for the last one. Logout, GetUserCompanyList, RegisterCallback and
 * CancelCallback make a single attempt.
 */
using System;
using System.Collections.Generic;

using System.Reflection;

using Garvinex.NHEntities.DB;
using FensaFen.Util;
using log4net;

namespace FensaFen.Persistence {
  #region PersistenceServerProxy Class
  internal abstract class PersistenceServerProxy : IPersistenceServer {
    #region Fields
    /// <summary>
    /// Counts attempts, not retries: with 2, a retried method calls its Core method once and, if
    /// that fails, once more before throwing.
    /// </summary>
    protected const int TryCount = 2;

    /// <summary>
    /// Both settings are stored by the constructor and match the two parts of the cache key
    /// CreateInstance built for this proxy.
    /// </summary>
    protected bool mUsesRemotePersistenceService;
    protected string mDataSourceExtension;
    private static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    #endregion

    #region Static Methods/Fields
    /// <summary>
    /// Guards msProxyMap, which is static and shared by every PersistenceManager in the process.
    /// </summary>
    private static object msLockObject = new object();
    private static Dictionary<string, PersistenceServerProxy> msProxyMap;

    static PersistenceServerProxy() {
      msProxyMap = new System.Collections.Generic.Dictionary<string, PersistenceServerProxy>();
    }

    /// <summary>Get a reference to a PersistenceServer present on this machine or lookup a remote instance</summary>
    /// <param name="pm">PersistenceManager being created</param>
    /// <returns>Local or remote instance as specified by the configuration file.</returns>
    public static PersistenceServerProxy CreateInstance(PersistenceManager pm) {
      PersistenceServerProxy serverProxy = null;
      // The key is the extension, or "Default" when it is null or empty, followed by '1' for
      // remote or '0' for local. For example, a null extension with remote service gives
      // "Default1", and an extension "Alt" used locally gives "Alt0".
      string key = string.Format("{0}{1}",
        string.IsNullOrEmpty(pm.DataSourceExtension) ? "Default" : pm.DataSourceExtension,
        pm.UsesRemotePersistenceService ? '1' : '0');

      // The lookup, creation and Add happen inside one lock, so two threads asking for the same
      // key cannot both create a proxy and then collide on Add, which throws on a duplicate key.
      lock(msLockObject) {
        if(msProxyMap.TryGetValue(key, out serverProxy)) {
          return serverProxy;
        }

        var tech = FensaFenConfig.Instance.Remoting.CommunicationsTechnology;
        if(tech == CommunicationsTechnology.WCF) {
          // The WCF proxy is found by its full type name at run time and is given the same two
          // constructor arguments as the Remoting proxy.
          serverProxy = Activator.CreateInstance(InternalFns.GetFensaFenType(
            "FensaFen.Persistence.Wcf.WcfPersistenceServerProxy", true),
            new object[] { pm.DataSourceExtension, pm.UsesRemotePersistenceService })
              as PersistenceServerProxy;
        }
        else { // .NET Remoting
          serverProxy = new RemotingPersistenceServerProxy(
            pm.DataSourceExtension, pm.UsesRemotePersistenceService);
        }

        // From here on, every CreateInstance call with this key returns this same instance, so
        // proxy state is shared across managers.
        msProxyMap.Add(key, serverProxy);
      }

      return serverProxy;
    }
    #endregion

    #region Constructors
    /// <summary>Construct an instance with communications settings</summary>
    /// <param name="pDataSourceExtension">
    /// The name of the alternate server to use, or <c>null</c> for the default
    /// </param>
    /// <param name="pUseRemotePersistenceService">
    /// If the persistence service is running on a remote machine
    /// </param>
    protected PersistenceServerProxy(string pDataSourceExtension, bool pUseRemotePersistenceService) {
      this.mDataSourceExtension = pDataSourceExtension;
      this.mUsesRemotePersistenceService = pUseRemotePersistenceService;
    }
    #endregion

    #region Public Virtual Methods

    public abstract void Reconnect();

    public abstract void Disconnect();
    #endregion

    #region IPersistenceServer Methods

    #region Login

    public SessionBundle Login(ILoginCredential pCredential) {
      Exception ex = null;

      // Return SessionBundle if we can connect, otherwise throw an exception after 2 tries.
      for(int i = 0; i < TryCount; i++) {
        try {
          return LoginCore(pCredential);
        }
        catch(Exception e) {
          Log.Warn(e);
          // Only the exception returned for the final attempt is kept for throwing; earlier
          // failures are only logged. If CheckConnection throws instead, the loop ends at once
          // with that exception.
          ex = CheckConnection(e);
        }
      }

      // Reached only after every attempt has failed.
      throw ex;
    }

    protected abstract SessionBundle LoginCore(ILoginCredential pCredential);
    #endregion

    #region Logout

    /// <summary>
    /// A single attempt is made. On failure the exception is logged and passed to CheckConnection,
    /// but its return value is discarded and true is returned, so callers see success unless
    /// CheckConnection itself throws.
    /// </summary>
    public bool Logout(SessionBundle pBundle) {
      try {
        return LogoutCore(pBundle);
      }
      catch(Exception e) {
        Log.Warn(e);
        CheckConnection(e);
      }
      return true;
    }

    protected abstract bool LogoutCore(SessionBundle pBundle);
    #endregion

    #region SetSubscriberCompanyId

    public void SetSubscriberCompanyId(SessionBundle pSessionBundle, Guid SubscriberCompanyId) {

      // Returns nothing if we can connect, otherwise throw an exception after 2 tries.
      Exception ex = null;

      for(int i = 0; i < TryCount; i++) {
        try {
          SetSubscriberCompanyIdCore(pSessionBundle, SubscriberCompanyId);
          // The explicit return is needed because the method is void; without it a successful call
          // would loop and run the Core method a second time.
          return;
        }
        catch(Exception e) {
          Log.Warn(e);
          ex = CheckConnection(e);
        }
      }

      throw ex;
    }

    protected abstract void SetSubscriberCompanyIdCore(SessionBundle pSessionBundle,
      Guid pSubscriberCompanyId);
    #endregion

    #region GetUserCompanyList

    public List<SubscriberCompany> GetUserCompanyList(SessionBundle pSessionBundle) {
      // No retry, logging or CheckConnection here; any exception from the Core method reaches the
      // caller unchanged.
      return GetUserCompanyListCore(pSessionBundle);
    }

    protected abstract List<SubscriberCompany> GetUserCompanyListCore(
      SessionBundle pSessionBundle);
    #endregion

    #region CheckDataSourceKey

    public DataSourceKeyStatus CheckDataSourceKey(string pDataSourceKey) {
      Exception ex = null;

      // Return DataSourceKey Status if we can connect, otherwise throw an exception after 2 tries.
      for(int i = 0; i < TryCount; i++) {
        try {
          return CheckDataSourceKeyCore(pDataSourceKey);
        }
        catch(Exception e) {
          Log.Warn(e);
          ex = CheckConnection(e);
        }
      }

      throw ex;
    }

    protected abstract DataSourceKeyStatus CheckDataSourceKeyCore(string pDataSourceKey);
    #endregion

    #region GetRealIdMap

    public UniqueIdMap GetRealIdMap(IDictionary<IDataSourceKey, UniqueIdCollection>
      pUniqueIdCollectionMap) {
      Exception ex = null;

      // Return UniqueIdMap if we can connect, otherwise throw an exception after 2 tries.
      for(int i = 0; i < TryCount; i++) {
        try {
          return GetRealIdMapCore(pUniqueIdCollectionMap);
        }
        catch(Exception e) {
          Log.Warn(e);
          ex = CheckConnection(e);
        }
      }

      throw ex;
    }

    protected abstract UniqueIdMap GetRealIdMapCore(IDictionary<IDataSourceKey,
      UniqueIdCollection> pUniqueIdCollectionMap);
    #endregion

    #region Fetch

    public EntityDataSetSurrogate Fetch(SessionBundle pBundle, IEntityQuery pQuery) {
      Exception ex = null;

      // Return EntityDataSetSurrogate if we can connect, otherwise throw an exception after 2 tries.
      for(int i = 0; i < TryCount; i++) {
        try {
          return FetchCore(pBundle, pQuery);
        }
        catch(Exception e) {
          Log.Warn(e);
          ex = CheckConnection(e);
        }
      }

      throw ex;
    }

    protected abstract EntityDataSetSurrogate FetchCore(SessionBundle pBundle, IEntityQuery pQuery);
    #endregion

    #region SaveChanges

    public EntityDataSetSurrogate SaveChanges(SessionBundle pBundle, EntityDataSetSurrogate pEntityDataSetSurrogate, SaveOptions pSaveOptions) {
      Exception ex = null;

      // Return EntityDataSetSurrogate if we can connect, otherwise throw an exception after 2 tries.
      for(int i = 0; i < TryCount; i++) {
        try {
          return SaveChangesCore(pBundle, pEntityDataSetSurrogate, pSaveOptions);
        }
        catch(Exception e) {
          Log.Warn(e);
          ex = CheckConnection(e);
        }
      }

      throw ex;
    }

    protected abstract EntityDataSetSurrogate SaveChangesCore(SessionBundle pBundle, EntityDataSetSurrogate pEntityDataSetSurrogate, SaveOptions pSaveOptions);
    #endregion

    #region InvokeServerMethod

    public object InvokeServerMethod(SessionBundle pSessionBundle, Type pDelegateType, string pTypeName, string pMethodName, params object[] pArgs) {
      Exception ex = null;

      // Return same object type passed in as a parameter if we can connect, otherwise throw an exception after 2 tries.
      for(int i = 0; i < TryCount; i++) {
        try {
          return InvokeServerMethodCore(pSessionBundle, pDelegateType, pTypeName, pMethodName, pArgs);
        }
        catch(Exception e) {
          Log.Warn(e);
          ex = CheckConnection(e);
        }
      }

      throw ex;
    }

    protected abstract object InvokeServerMethodCore(SessionBundle pSessionBundle, Type pDelegateType, string pTypeName, string pMethodName, params object[] pArgs);
    #endregion

    #region RegisterCallback
    public void RegisterCallback(SessionBundle pSessionBundle, string pServerTypeName, string pServerMethodName, ClientNotifyDelegate pClientDelegate, object pUserToken, params object[] pArgs) {

      // Single attempt with no logging; exceptions propagate directly to the caller.
      RegisterCallbackCore(pSessionBundle, pServerTypeName, pServerMethodName, pClientDelegate, pUserToken, pArgs);
    }

    protected abstract void RegisterCallbackCore(SessionBundle pSessionBundle, string pServerTypeName, string pServerMethodName, ClientNotifyDelegate pClientDelegate, object pUserToken, params object[] pArgs);
    #endregion

    #region CancelCallback

    public void CancelCallback(object pUserToken) {
      CancelCallbackCore(pUserToken);
    }

    protected abstract void CancelCallbackCore(object pUserToken);
    #endregion

    #endregion

    #region Protected Methods

    /// <summary>
    /// Receives each caught failure. The retried methods throw its result once attempts run out,
    /// and Logout ignores it.
    /// </summary>
    protected abstract Exception CheckConnection(Exception pException);

    /// <summary>
    /// Abstract with no retry wrapper in this class, so a subclass's implementation is called
    /// directly by the caller.
    /// </summary>
    public abstract void LogComment(SessionBundle pSessionBundle,
      Guid assignmentId, Guid userId, string comment, bool isNote = false,
      Guid? processTypeId = null, int? noteNbr = null, bool? isManual = null);
    #endregion
  }
  #endregion
}
