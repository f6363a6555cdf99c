namespace FensaFen.Persistence.Server
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Security;
    using System.Security.Principal;
    using FensaFen.Util;
    using log4net;
    using Garvinex.Server.SessionManagement;
    using Garvinex.Server.SessionManagement.ThreadManagement;
    using DB = Garvinex.Server.SessionManagement.DB;
    using Garvinex.NHEntities.DB;

    #endregion Using directives

    /// <summary>
    /// Manages session creation and validation.
    /// </summary>
    public class SessionManager
    {
        #region Constructor and Private Fields

        /// <summary>
        /// Constructor.
        /// </summary>
        public SessionManager (PersistenceServer pServer)
        {
            mServerSessionBundle = new SessionBundle();
            mSessionMap = new Dictionary<Guid, IPrincipal>();

            mPersistenceLoginManager = GetPersistenceLoginManager();

            mPersistenceServer = pServer;
            string keyText = FensaFenConfig.Instance.Remoting.SessionEncryptionKey;
            if (keyText != null && keyText.Trim() != String.Empty)
            {
                mEncryptionKey = keyText;
            }
        }

        private PersistenceServer           mPersistenceServer;
        private SessionBundle               mServerSessionBundle;
        private Dictionary<Guid, IPrincipal>mSessionMap;
        private IPersistenceLoginManager    mPersistenceLoginManager;
        private string                      mEncryptionKey = "<session-encryption-key>";

        #endregion Constructor and Private Fields

        #region Public methods

        /// <summary>
        /// Create a new <see cref="SessionBundle" /> and return it to the client.
        /// </summary>
        /// 
        /// <param name="pCredential">User login credentials</param>
        /// <returns>SessionBundle</returns>
        /// <remarks>
        /// Current implemenation does not keep a reference to the session information on the server.  Each time the client sends a request, a security check
        /// is performed based on the contents of the SessionBundle.
        /// </remarks>
        public SessionBundle Login (ILoginCredential pCredential)
        {
            PersistenceManager persistenceManager = new PersistenceManager(mPersistenceServer,
                new SessionBundle(), mPersistenceServer.DataSourceResolver, null);
            if (mPersistenceLoginManager != null)
            {
                try
                {
                    return mPersistenceLoginManager.Login(pCredential, persistenceManager);
                }
                catch (LoginException exc)
                {
                    Log.Warn(exc);
                    throw;
                }
                catch (Exception exc)
                {
                    Log.Warn(exc);
                    throw new FensaFenException("Unable to login", exc);
                }
            }
            else
            {
                if (!FensaFenConfig.Instance.LoginManagerRequired)
                {
                    return (new SessionBundle());
                }
                else
                {
                    throw new LoginException(LoginExceptionType.NoLoginManager, 
                        pCredential.Domain, pCredential.UserName);
                }
            }
        }

        /// <summary>
        /// Destroy a session.
        /// </summary>
        /// 
        /// <param name="pSessionId">SesssionId to identify and destroy the session.</param>
        /// <returns>True if successful, false otherwise.</returns>
        /// <remarks>
        /// Current implemenation only removes the session from the session map.
        /// </remarks>
        public bool Logout (Guid pSessionId)
        {
            lock (mSessionMap)
            {
                mSessionMap.Remove(pSessionId);
            }
            return (true);
        }

        /// <summary>
        /// Return the principal of a session, creating it on first use.
        /// </summary>
        public IPrincipal GetPrincipal (Guid pSessionId)
        {
            lock (mSessionMap)
            {
                IPrincipal principal;
                if (!mSessionMap.TryGetValue(pSessionId, out principal))
                {
                    principal = new GenericPrincipal(new GenericIdentity(pSessionId.ToString()), new string[0]);
                    mSessionMap[pSessionId] = principal;
                }
                return (principal);
            }
        }

        public void SetSubscriberCompanyId (Guid pSessionId, Guid pSubscriberCompanyId)
        {
            Session.SetSubscriberCompanyId(pSessionId, pSubscriberCompanyId);
        }

        /// <summary>
        /// Determine if a session is valid.
        /// </summary>
        /// 
        /// <param name="pSessionBundle">Session information.</param>
        /// <returns>True if session is valid, false otherwise.</returns>
        /// <remarks>
        /// Current implemenation always returns true.
        /// </remarks>
        public bool InServerSession (SessionBundle pSessionBundle)
        {
            return (true);
        }

        /// <summary>
        /// Return the <see cref="IPersistenceLoginManager" /> implementation to be used in the 
        /// Login method.
        /// </summary>
        /// <returns><see cref="IPersistenceLoginManager"/> implementation to be used in the 
        /// Login method.</returns>
        private IPersistenceLoginManager GetPersistenceLoginManager ()
        {
            mPersistenceLoginManager = GetPersistenceLoginManager(FensaFenConfig.Instance.ProbeAssemblyNames);

            if (mPersistenceLoginManager == null)
            {
                foreach (FensaFenConfig.XmlRdbKey xmlRdbKey in FensaFenConfig.Instance.RdbKeys)
                {
                    mPersistenceLoginManager = GetPersistenceLoginManager(xmlRdbKey.ProbeAssemblyNames);
                    if (mPersistenceLoginManager != null)
                    {
                        break;
                    }
                }
            }

            return (mPersistenceLoginManager);
        }

        /// <summary>
        /// Return the <see cref="IPersistenceLoginManager" /> implementation to be used in the 
        /// Login method.
        /// </summary>
        /// <returns><see cref="IPersistenceLoginManager"/> implementation to be used in the 
        /// Login method.</returns>
        private IPersistenceLoginManager GetPersistenceLoginManager (string[] pProbeAssemblyNames)
        {
            if (pProbeAssemblyNames == null || pProbeAssemblyNames.Length == 0)
            {
                return (null);
            }

            Type loginMgrType = ReflectionFns.GetTypeImplementing(typeof(IPersistenceLoginManager),
                pProbeAssemblyNames, Cardinality.ZeroOrOne, true);

            if (loginMgrType != null)
            {
                Log.Info(String.Format("Probed for 'IPersistenceLoginManager' and found {0}", loginMgrType));
                return ((IPersistenceLoginManager) (Activator.CreateInstance(loginMgrType)));
            }
            return (null);
        }

        public List<SubscriberCompany> GetUserCompanyList(SessionBundle pSessionBundle)
        {
            List<SubscriberCompany> subscriberCompanyList = new List<SubscriberCompany>();

            if (mPersistenceLoginManager != null)
            {
                try
                {
                    return mPersistenceLoginManager.GetUserCompanyList(pSessionBundle);
                }
                catch (LoginException exc)
                {
                    Log.Warn(exc);
                    throw;
                }
                catch (Exception exc)
                {
                    Log.Warn(exc);
                    throw new FensaFenException("Unable to retreive assigned companies", exc);
                }
            }
            else
            {
                if (FensaFenConfig.Instance.LoginManagerRequired)
                {
                    throw new LoginException(LoginExceptionType.NoLoginManager,
                        null, pSessionBundle.UserId.ToString());
                }
                else
                {
                    return subscriberCompanyList;
                }
            }
        }

        public void LogComment(
            SessionBundle pSessionBundle,
            Guid pAssignmentId, 
            Guid pUserId, 
            string pComment, 
            bool pIsNote = false,
            Guid? pProcessTypeId = null,
            int? pNoteNbr = null,
            bool? pIsManual = null)
        {
            try
            {
                using (Session session = Session.GetSession(pSessionBundle.SessionId, null, null, "LogComment"))
                {
                    DB.Common.LogComment(
                        session.SubscriberCompanyId,
                        pAssignmentId,
                        pUserId,
                        pComment,
                        pIsNote,
                        pProcessTypeId,
                        pNoteNbr, 
                        pIsManual);
                }
            }
            catch (Exception exc)
            {
                Log.Error("SessionManager.LogComment: Error " + exc.Message, exc);
                throw;
            }
        }

        #endregion Public methods

        private static ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
    }
}
