using System;
using System.Collections.Generic;
using System.Data;
using FensaFen.Util;
using Garvinex.NHEntities.DB;

namespace FensaFen.Persistence {
    /// <summary>
    /// Server protocol: Defines the methods for IPersistenceServer implementations.
    /// </summary>
    public interface IPersistenceServer {
        /// <summary>
        /// Authenticates the credential and opens a server session. The returned SessionBundle
        /// identifies the caller on every later request, so it must be passed unchanged to the
        /// other members here.
        /// </summary>
        SessionBundle Login(ILoginCredential pCredential);

        /// <summary>
        /// Ends the session identified by the bundle. The boolean reports whether a session was
        /// actually closed, so callers can tell an expired or unknown bundle from a successful
        /// logout.
        /// </summary>
        bool Logout(SessionBundle pSessionBundle);

        /// <summary>
        /// Checks whether a given IDataSourceKey name can be handled by this instance of the persistence service.
        /// </summary>
        /// <param name="pDataSourceKeyName">The name of the IDataSourceKey to check.</param>
        /// <returns>The status of the IDataSourceKey name.</returns>
        DataSourceKeyStatus CheckDataSourceKey(string pDataSourceKeyName);

        /// <summary>
        /// Invokes the specified query.
        /// </summary>
        /// <param name="pBundle">The session bundle for the request.</param>
        /// <param name="pEntityQuery">The query.</param>
        /// <returns>Am EntityDataSetSurrogate that can be rehydrated to DataSet after crossing the persistence boundary.</returns>
        EntityDataSetSurrogate Fetch(SessionBundle pBundle, IEntityQuery pEntityQuery);

        /// <summary>
        /// Saves the specified EntityDataSetSurrogate.
        /// </summary>
        /// <param name="pBundle">The session bundle for the request.</param>
        /// <param name="pEntityDataSetSurrogate">The surrogate to save.</param>
        /// <param name="pSaveOptions">The PersistenceManager save options.</param>
        /// <returns>An EntityDataSetSurrogate that can be rehydrated to DataSet after crossing the persistence boundary.</returns>
        EntityDataSetSurrogate SaveChanges(SessionBundle pBundle, EntityDataSetSurrogate pEntityDataSetSurrogate, SaveOptions pSaveOptions);

        /// <summary>
        /// Provides the IdMap after a save operation including temporary ids.
        /// </summary>
        /// <param name="pUniqueIdCollectionMap">Maps Temporary Ids to persistance manager IDataSources.</param>
        /// <returns>A map of temporary ids and real ids.</returns>
        UniqueIdMap GetRealIdMap(IDictionary<IDataSourceKey, UniqueIdCollection> pUniqueIdCollectionMap);

        /// <summary>
        /// Invokes a server-side method by delegate type name.
        /// </summary>
        /// <param name="pSessionBundle">The session bundle for this request.</param>
        /// <param name="pDelegateType">The delegate.</param>
        /// <param name="pTypeName">Name of the type on which the delegate operates.</param>
        /// <param name="pMethodName">Name of the method.</param>
        /// <param name="pArgs">The arguments to pass to the delegate.</param>
        /// <returns>Whatever the invoked method returns.</returns>
        object InvokeServerMethod(SessionBundle pSessionBundle, Type pDelegateType, string pTypeName, string pMethodName, params object[] pArgs);
        /// <summary>
        /// Lists the subscriber companies available to the logged-in user. It is typically
        /// consulted before SetSubscriberCompanyId so that the chosen company is one the user may
        /// access.
        /// </summary>
        List<SubscriberCompany> GetUserCompanyList(SessionBundle pSessionBundle);
        /// <summary>
        /// Binds the session to one subscriber company so later fetches and saves are scoped to it.
        /// The id should come from GetUserCompanyList for the same bundle.
        /// </summary>
        void SetSubscriberCompanyId(SessionBundle pSessionBundle, Guid SubscriberCompanyId);
        /// <summary>
        /// Records a comment against an assignment on behalf of a user. Optional arguments keep
        /// older callers valid: isNote defaults to false, and processTypeId, noteNbr and isManual
        /// stay null when not supplied. The same signature appears on IPersistenceServerInternal,
        /// so both must change together.
        /// </summary>
        void LogComment(SessionBundle pSessionBundle, Guid assignmentId, Guid userId, string comment, bool isNote = false, Guid? processTypeId = null, int? noteNbr = null, bool? isManual = null);
    }
}
