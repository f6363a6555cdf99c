using System;
using System.Collections.Generic;
using FensaFen.Util;
using Garvinex.Cache;
using log4net;
using Garvinex.NHEntities.DB;

namespace FensaFen.Persistence {
  /// <summary>
  /// Reaches the persistence server either in process through LocalInstance or over .NET Remoting
  /// through RemoteInstance, depending on the flag given to the base constructor. The server
  /// reference is cached in mPersistenceServer.
  /// </summary>
  internal class RemotingPersistenceServerProxy : PersistenceServerProxy {

    private static ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    private IPersistenceServer mPersistenceServer;

    public RemotingPersistenceServerProxy(string pDataSourceExtension, bool pUseRemotePersistenceService)
      : base(pDataSourceExtension, pUseRemotePersistenceService) {

    }

    /// <summary>
		/// Reconnect to a server after detecting that the connection to the
		/// server has died.  
		/// </summary>
		public override void Reconnect() {
      try {
        if (mUsesRemotePersistenceService) {
          RemotingPersistenceService.CheckForServer();
        }
        // Clearing the cached reference makes GetPersistenceServer fetch a fresh server from the
        // service. For a remote service it also repeats the authorization check.
        mPersistenceServer = null;
        GetPersistenceServer();
      } catch (Exception e) {
        Log.Warn(e);
        // Unwraps the FensaFenException so callers see the real cause rather than the reflection
        // wrapper. Every other failure is wrapped in a PersistenceServerException.
        if (e is System.Reflection.TargetInvocationException && e.InnerException != null && e.InnerException is FensaFenException) {
          // Most often caused by authentication errors.
          throw e.InnerException;
        } else {
          throw new PersistenceServerException(e.Message, e);
        }
      }
    }

    /// <summary>
    /// Disconnect from a server, if connected.
    /// </summary>
    /// <remarks>
    /// This method can be called multiple times without error.
    /// </remarks>
    public override void Disconnect() {
    }

    #region Login Methods

    /// <summary>
    /// Perform the server-specific login logic.
    /// </summary>
    /// <param name="pCredential">The credential to use when logging in.</param>
    protected override SessionBundle LoginCore(ILoginCredential pCredential) {
      return GetPersistenceServer().Login(pCredential);
    }

    /// <summary>
    /// Perform the server-specific logout logic.
    /// </summary>
    protected override bool LogoutCore(SessionBundle pBundle) {
      bool result = GetPersistenceServer().Logout(pBundle);
      // The cached server is dropped after logout, so the next login fetches it again.
      mPersistenceServer = null;
      return result;
    }

    protected override void SetSubscriberCompanyIdCore(SessionBundle pSessionBundle, Guid pSubscriberCompanyId) {
      GetPersistenceServer().SetSubscriberCompanyId(pSessionBundle, pSubscriberCompanyId);
    }

    protected override List<SubscriberCompany> GetUserCompanyListCore(SessionBundle pSessionBundle) {
      return GetPersistenceServer().GetUserCompanyList(pSessionBundle);
    }

    protected override DataSourceKeyStatus CheckDataSourceKeyCore(string pDataSourceKey) {
      return GetPersistenceServer().CheckDataSourceKey(pDataSourceKey);
    }

    protected override UniqueIdMap GetRealIdMapCore(IDictionary<IDataSourceKey, UniqueIdCollection> pUniqueIdCollectionMap) {
      return GetPersistenceServer().GetRealIdMap(pUniqueIdCollectionMap);
    }

    #endregion

    protected override EntityDataSetSurrogate FetchCore(SessionBundle pBundle, IEntityQuery pQuery) {
      // The flag passed to PerformanceLogger is true only for in-process calls, which matches the
      // "Local RPC" label.
      using (new PerformanceLogger(String.Format("Local RPC FETCH {0} {1}",
        pQuery.EntityType.FullName, pQuery), !mUsesRemotePersistenceService)) {
          return GetPersistenceServer().Fetch(pBundle, pQuery);
      } 
    }

    protected override EntityDataSetSurrogate SaveChangesCore(SessionBundle pBundle, EntityDataSetSurrogate pEntityDataSetSurrogate, SaveOptions pSaveOptions) {
      using (new PerformanceLogger("Local RPC SAVE", !mUsesRemotePersistenceService)) {
        return GetPersistenceServer().SaveChanges(pBundle, pEntityDataSetSurrogate, pSaveOptions);
      }
    }

    protected override object InvokeServerMethodCore(SessionBundle pSessionBundle, Type pDelegateType, string pTypeName, string pMethodName, params object[] pArgs) {
      // The message starts empty and is filled in only after the call returns, and only for
      // in-process calls.
      using (PerformanceLogger performanceLogger = new PerformanceLogger("", !mUsesRemotePersistenceService)) {
        object result = GetPersistenceServer().InvokeServerMethod(pSessionBundle, pDelegateType, pTypeName, pMethodName, pArgs);
        if (!mUsesRemotePersistenceService) {
          string typeName = pTypeName;
          // Strips an assembly qualification from the type name, so "Ns.Type, Asm" is logged as
          // "Ns.Type".
          if (typeName.Contains(",")) {
            typeName = typeName.Substring(0, typeName.IndexOf(","));
          }
          performanceLogger.LogMessage = "Local RPC INVOKE " + typeName + "." + pMethodName + " " + performanceLogger.ObjectArrayToString(pArgs);
        }
        return result;
      } 
    }

    protected override void RegisterCallbackCore(SessionBundle pSessionBundle, string pServerTypeName, string pServerMethodName, ClientNotifyDelegate pClientDelegate, object pUserToken, params object[] pArgs) {
      // Callbacks always throw over this transport.
      throw new NotSupportedException("RegisterCallback is only supported when using WCF");
    }

    protected override void CancelCallbackCore(object pUserToken) {
      throw new NotSupportedException("CancelCallback is only supported when using WCF");
    }

    /// <summary>
    /// Get the remote or local instance of the persistence server.
    /// </summary>
    private IPersistenceServer GetPersistenceServer() {
      if (mPersistenceServer == null) {
        if (mUsesRemotePersistenceService) {
          // Until the license is loaded, the server is returned without an authorization check and
          // is not cached. Each call during that phase therefore asks the service again.
          if (!AuthHelper.IsLicenseLoaded) {
            // We are in the init phase
            return RemotingPersistenceService.RemoteInstance.GetPersistenceServer(mDataSourceExtension);
          } else {
            // Once the license is loaded, the BOS right is required before a remote server is
            // cached.
            AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.BOS);
            mPersistenceServer = RemotingPersistenceService.RemoteInstance.GetPersistenceServer(mDataSourceExtension);
          }
        } else {
          mPersistenceServer = RemotingPersistenceService.LocalInstance.GetPersistenceServer(mDataSourceExtension);
        }
      }
      return mPersistenceServer;
    }

    /// <summary>
    /// Override to make exception -> disconnected determinations.
    /// </summary>
    protected override Exception CheckConnection(Exception pException) {

      // Network, remoting and serialization failures are treated as a lost connection. The remote
      // service is rebuilt and the cached server dropped, and the original exception is returned
      // instead of thrown.
      if (pException is System.Net.WebException ||
          pException is System.Runtime.Remoting.RemotingException ||
          pException is System.Runtime.Serialization.SerializationException) {

        try {
          // we will not check IsLicenseLoaded here because this method should only
          // be called after we have started sending and receiving messages
          RemotingPersistenceService.Reconnect(true);
          mPersistenceServer = null;
          return pException;
        } catch (Exception ex) {
          Log.Warn(ex);
          throw new PersistenceServerException(ex.Message, ex);
        }

      } else if (pException is System.Reflection.TargetInvocationException && pException.InnerException != null && pException.InnerException is FensaFenException) {

        // Most often caused by authentication errors.
        throw pException.InnerException;
      }

      // Any other exception propagates to the caller.
      throw pException;
    }

    /// <summary>
    /// Add a comment to an assignment's Log tab
    /// </summary>
    public override void LogComment(SessionBundle pSessionBundle, Guid assignmentId, Guid userId, string comment, bool isNote = false, Guid? processTypeId = null, int? noteNbr = null, bool? isManual = null) {
      GetPersistenceServer().LogComment(pSessionBundle, assignmentId, userId, comment, isNote, processTypeId, noteNbr, isManual);
    }
  }
}
