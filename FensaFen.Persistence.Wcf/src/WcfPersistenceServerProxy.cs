using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Reflection;
using FensaFen.Util;
using System.IO;
using FensaFen.Persistence;
using FensaFen.Persistence.Wcf;
using Garvinex.NHEntities.DB;

namespace FensaFen.Persistence.Wcf
{
   internal class WcfPersistenceServerProxy : PersistenceServerProxy
   {
      #region Constructors

      public WcfPersistenceServerProxy(string pDataSourceExtension, bool pUseRemotePersistenceService) :
         base(pDataSourceExtension, pUseRemotePersistenceService)
      {
      }

      ~WcfPersistenceServerProxy()
      {
         if (mCallbackManager != null) {
            CallbackManager.Dispose();
         }
      }

      #endregion

      #region Base class override methods

      public override void Reconnect() {
         // Going to assume that we're safe in not calling WcfPersistenceServer.Reconnect();
         // Desired but not strictly necessary
         try
         {
            DoReconnect(false);
         }
         catch (Exception e)
         {
            throw this.CheckConnection(e);
         }
      }

      // WCF implementation does not keep an open connection.
      public override void Disconnect()
      {
      }

      protected override SessionBundle LoginCore(ILoginCredential pCredential)
      {
         return GetPersistenceServer().Login(pCredential);
      }

      protected override bool LogoutCore(SessionBundle pBundle)
      {
         return GetPersistenceServer().Logout(pBundle);
      }

      protected override DataSourceKeyStatus CheckDataSourceKeyCore(String pDataSourceKey)
      {
         return GetPersistenceServer().CheckDataSourceKey(pDataSourceKey);
      }

      protected override UniqueIdMap GetRealIdMapCore(IDictionary<IDataSourceKey, UniqueIdCollection> pUniqueIdCollectionMap)
      {
         return GetPersistenceServer().GetRealIdMap(pUniqueIdCollectionMap);
      }

      protected override EntityDataSetSurrogate FetchCore(SessionBundle pBundle, IEntityQuery pQuery)
      {
         return GetPersistenceServer().Fetch(pBundle, pQuery);
      }

      protected override EntityDataSetSurrogate SaveChangesCore(SessionBundle pBundle, EntityDataSetSurrogate pEntityDataSetSurrogate, SaveOptions pSaveOptions)
      {
         return GetPersistenceServer().SaveChanges(pBundle, pEntityDataSetSurrogate, pSaveOptions);
      }

      protected override object InvokeServerMethodCore(SessionBundle pSessionBundle, Type pDelegateType, string pTypeName, string pMethodName, params object[] pArgs)
      {
         return GetPersistenceServer().InvokeServerMethod(pSessionBundle, pDelegateType, pTypeName, pMethodName, pArgs);
      }

      protected override void SetSubscriberCompanyIdCore(SessionBundle pSessionBundle, Guid pSubscriberCompanyId)
      {
         GetPersistenceServer().SetSubscriberCompanyId(pSessionBundle, pSubscriberCompanyId);
      }

      protected override List<SubscriberCompany> GetUserCompanyListCore(SessionBundle pSessionBundle)
      {
         return GetPersistenceServer().GetUserCompanyList(pSessionBundle);
      }

      public override void LogComment(SessionBundle pSessionBundle, Guid assignmentId, Guid userId, string comment, bool isNote = false, Guid? processTypeId = null, int? noteNbr = null, bool? isManual = null)
      {
         GetPersistenceServer().LogComment(pSessionBundle, assignmentId, userId, comment, isNote, processTypeId, noteNbr, isManual);
      }

      protected override void RegisterCallbackCore(SessionBundle pSessionBundle, string pServerTypeName, string pServerMethodName, ClientNotifyDelegate pClientDelegate, object pUserToken, params object[] pClientArgs)
      {
         Exception finalError = null;
         // Loop with reconnect on the assumption that at least the first connect attempt will fail if NBS was shutdown
         for (int i = 0; i < 2; i++) {
            try {
               CallbackManager.Subscribe(pSessionBundle, pServerTypeName, pServerMethodName, pClientDelegate, pUserToken, pClientArgs);
            }
            catch (Exception e) {
               finalError = CheckConnection(e);
               continue;
            }
            return;
         }
         throw finalError;
      }

      protected override void CancelCallbackCore(object pUserToken)
      {
         CallbackManager.Unsubscribe(pUserToken);
      }
      #endregion

      #region Private methods

      private IWcfPersistenceServer GetPersistenceServer()
      {
         if (mPersistenceServer == null)
         {
            lock (mLock)
            {
               if (mUsesRemotePersistenceService)
               {
                  if (AuthHelper.IsLicenseLoaded)
                  {
                     AuthHelper.FailIfNotAuthorizedFor(AuthorizationRight.BOS);
                     // Check that server is established
                     string persistenceServerName = WcfPersistenceService.RemoteInstance.GetPersistenceServerName(mDataSourceExtension);
                     mPersistenceServer = WcfPersistenceServerConfigurator.Proxy.Create(persistenceServerName);
                     // listen to the Faulted event to see if we need to abort
                     ((ICommunicationObject)mPersistenceServer).Faulted += new EventHandler(WcfPersistenceServerProxy_Faulted);
                  }
                  else
                  {
                     return WcfPersistenceServerConfigurator.Proxy.Create(WcfPersistenceService.RemoteInstance.GetPersistenceServerName(mDataSourceExtension));
                  }
               }
               else
               {
                  mPersistenceServer = WcfPersistenceService.LocalInstance.GetPersistenceServer(mDataSourceExtension) as IWcfPersistenceServer;
               }
            }
         }

         return mPersistenceServer;
      }

      private NotificationCallbackManager CallbackManager {
         get {
            if (mCallbackManager == null) {
               WcfPersistenceServer pServer = GetPersistenceServer() as WcfPersistenceServer;
               mCallbackManager = new NotificationCallbackManager(pServer, mDataSourceExtension, mUsesRemotePersistenceService);
            }
            return mCallbackManager;
         }
      }

      // Returns the exception we want to throw, may or may not be the same as pException.  If it's not then the
      // caller should just return
      protected override Exception CheckConnection(Exception pException)
      {
         // Note that internal server exceptions are wrapped as WCF Fault exceptions
         // WCF does not serialize FensaFenExceptions properly

         // DataContractSerializer handling of Exception hierarchy is ugly.  Using a NetDataContractSerializer is 
         // a better approach.  However it runs into problems when the server and client assemblies version numbers
         // don't match. See PersistenceServerFault and WcfPersistenceServerErrorHandler

         if (pException is TimeoutException)
         {
            DoReconnect(true);
            return pException;
         }
         if (pException is FaultException<PersistenceServerFault>)
         {
            throw BuildPersistenceServerException((FaultException<PersistenceServerFault>)pException);
         }
         if (pException is FaultException) // Shouldn't happen unless this is server exception which has been converted
         {
            throw pException;
         }
         if (pException is CommunicationException)  // This should be a fail over
         {
            DoReconnect(true);
            return pException;
         }
         if (pException is SerializationException)   // This can also indicate a fail over
         {
            DoReconnect(true);
            return pException;
         }
         if (pException is TargetInvocationException  &&  pException.InnerException != null && pException.InnerException is FensaFenException)
         {
            throw pException.InnerException;
         }
         throw pException;
      }

      // Should throw an exception if reconnect is not possible
      private void DoReconnect(bool force)
      {
         if (force)
            WcfPersistenceService.Reconnect(mUsesRemotePersistenceService);
         AbortChannelIfNeeded(force);   // If WcfPersistenceServer.Reconnect() can guarantee that GetPersistenceServer() 
                                        // will return a new object then no abort is needed.
         GetPersistenceServer();
      }

      private Exception BuildPersistenceServerException(FaultException<PersistenceServerFault> pException)
      {
         PersistenceServerFault fault = pException.Detail;

         Exception returnException = null;
         NetDataContractSerializer serializer = new NetDataContractSerializer();
         using (MemoryStream memStream = new MemoryStream(Encoding.ASCII.GetBytes(fault.SerializedException),false))
         {
            returnException = serializer.ReadObject(memStream) as Exception;
         }

         return returnException;
      }

      void WcfPersistenceServerProxy_Faulted(object sender, EventArgs e)
      {
         AbortChannelIfNeeded(false);
      }

      private void AbortChannelIfNeeded(bool force) {
         lock (mLock) {
            // must have a server instance
            ICommunicationObject channel = mPersistenceServer as ICommunicationObject;
            if (channel == null) {
               return;
            }
            // see if we need to abort the channel nor not
            if (!force) {
               CommunicationState state = channel.State;
               if ((state == CommunicationState.Opened) || (state == CommunicationState.Created)) {
                  return;
               }
            }
            channel.Abort();
            channel.Faulted -= new EventHandler(WcfPersistenceServerProxy_Faulted);
            mPersistenceServer = null;
         }
      }

      // this disposes of the proxy instance and nulls it out
      private void CloseChannel() {
         lock (mLock) {
            // must have a server instance
            ICommunicationObject channel = mPersistenceServer as ICommunicationObject;
            if (channel == null) {
               return;
            }
            // PFOC abstract provider can close in at least two threads -- yikes
            try {
               if (channel.State == CommunicationState.Opened) {
                  channel.Close();
               }
            } catch { }
            channel.Faulted -= new EventHandler(WcfPersistenceServerProxy_Faulted);
            mPersistenceServer = null;
         }
      }
      private IWcfPersistenceServer mPersistenceServer;
      private NotificationCallbackManager mCallbackManager;
      private readonly object mLock = new object();

      #endregion
   }
}
