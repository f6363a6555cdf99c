/*
 * Exposes a persistence server over WCF as a single service object that handles calls
 * concurrently. The constructor looks up a persistence server type by name and creates it with the
 * data source extension. Each contract method then passes its arguments straight to that object
 * and returns its result unchanged. Notification subscriptions go through one manager, built
 * lazily over the same base server. Exceptions that escape a call are turned into faults by the
 * error handler named in the attribute.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using FensaFen.Util;
using FensaFen.Util.Wcf.Extensions;
using Garvinex.NHEntities.DB;

namespace FensaFen.Persistence.Wcf
{
   /// <summary>
   /// InstanceContextMode.Single with ConcurrencyMode.Multiple means this one object serves every
   /// client on many threads at once. Any state it creates after construction, such as the
   /// notification manager, must therefore be guarded. Single mode is also what lets a host be
   /// built around an existing instance.
   /// </summary>
   [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                  ConcurrencyMode = ConcurrencyMode.Multiple,
                  IncludeExceptionDetailInFaults = true,
                  MaxItemsInObjectGraph = Int32.MaxValue,
                  Name = "PersistenceServer",
                  Namespace = "http://vendor.example/persistence")]
   [ErrorBehaviorAttribute(typeof(WcfPersistenceServerErrorHandler))]
   public class WcfPersistenceServer : IWcfPersistenceServer, IPersistenceServer, INotificationService
   {
#pragma warning disable 0417

      private IPersistenceServer mBasePersistenceServer;
      private NotificationServiceManager mNotificationManager;
      private readonly object mNotificationManagerLock = new object();

      public WcfPersistenceServer(string pDataSourceExtension)
      {
         Type persistenceServerType = InternalFns.GetFensaFenType("FensaFen.Persistence.Server.PersistenceServer", true);
         // The type is loaded by name at run time and created with the data source extension as
         // its only constructor argument. The as cast gives null rather than an exception when the
         // created object does not implement IPersistenceServer.
         mBasePersistenceServer = Activator.CreateInstance(persistenceServerType, new object[] { pDataSourceExtension }) as IPersistenceServer;
      }

      #region IWcfPersistenceServer Members

      public SessionBundle Login(ILoginCredential pCredential)
      {
         return mBasePersistenceServer.Login(pCredential);
      }

      public bool Logout(SessionBundle pBundle)
      {
         return mBasePersistenceServer.Logout(pBundle);
      }

      public DataSourceKeyStatus CheckDataSourceKey(string pDataSourceKeyName)
      {
         return mBasePersistenceServer.CheckDataSourceKey(pDataSourceKeyName);
      }

      public EntityDataSetSurrogate Fetch(SessionBundle pSessionBundle, IEntityQuery pEntityQuery)
      {
         return mBasePersistenceServer.Fetch(pSessionBundle, pEntityQuery);
      }

      public EntityDataSetSurrogate SaveChanges(SessionBundle pSessionBundle, EntityDataSetSurrogate pEntityDataSetSurrogate, SaveOptions pSaveOptions)
      {
         return mBasePersistenceServer.SaveChanges(pSessionBundle, pEntityDataSetSurrogate, pSaveOptions);
      }

      public UniqueIdMap GetRealIdMap(IDictionary<IDataSourceKey, UniqueIdCollection> pUniqueIdCollectionMap)
      {
         return mBasePersistenceServer.GetRealIdMap(pUniqueIdCollectionMap);
      }

      public object InvokeServerMethod(SessionBundle pSessionBundle,Type pDelegateType, string pTypeName, string pMethodName, params object[] pArgs)
      {
         return mBasePersistenceServer.InvokeServerMethod(pSessionBundle, pDelegateType, pTypeName, pMethodName, pArgs);
      }

      public List<SubscriberCompany> GetUserCompanyList(SessionBundle pSessionBundle)
      {
         return mBasePersistenceServer.GetUserCompanyList(pSessionBundle);
      }

      public void SetSubscriberCompanyId(SessionBundle pSessionBundle, Guid SubscriberCompanyId)
      {
         mBasePersistenceServer.SetSubscriberCompanyId(pSessionBundle, SubscriberCompanyId);
      }

      public void LogComment(SessionBundle pSessionBundle, Guid assignmentId, Guid userId, string comment, bool isNote = false, Guid? processTypeId = null, int? noteNbr = null, bool? isManual = null)
      {
         mBasePersistenceServer.LogComment(pSessionBundle, assignmentId, userId, comment, isNote, processTypeId, noteNbr, isManual);
      }

      #endregion

      #region INotificationService Members

      /// <summary>
      /// Created on first use inside the lock, so that concurrent first calls to Subscribe or
      /// Unsubscribe share one manager. Without the lock, each could build its own manager and
      /// split the subscriptions between them.
      /// </summary>
      private NotificationServiceManager NotificationManager {
         get {
            lock (mNotificationManagerLock) {
               if (mNotificationManager == null) {
                  mNotificationManager = new NotificationServiceManager(mBasePersistenceServer);
               }
               return mNotificationManager;
            }
         }
      }
      public void Subscribe(INotificationServiceCallback pCallback, SessionBundle pSessionBundle, string pServerTypeName, string pServerMethodName, object pUserToken, params object[] pArgs) {
         NotificationManager.Subscribe(pCallback, pSessionBundle, pServerTypeName, pServerMethodName, pUserToken, pArgs);
      }

      public void Unsubscribe(INotificationServiceCallback pCallback, object pUserToken) {
         NotificationManager.Unsubscribe(pCallback, pUserToken);
      }

      #endregion
   }
}
