namespace FensaFen.Persistence.Wcf {

  using System;
  using System.Collections.Generic;
  using System.ServiceModel;
  using FensaFen.Util;
  using FensaFen.Util.Wcf.Extensions;
  using Garvinex.NHEntities.DB;

  /// <summary>
  /// The PersistenceService contract for WCF.
  /// </summary>
  /// 
  [ServiceContract(Name = "PersistenceServer", Namespace="http://fensafen.com/persistence")]
  public interface IWcfPersistenceServer : IPersistenceServer {

    /// <summary>
    /// Login to the PersistenceService.
    /// </summary>
    ///
    /// <remarks>
    /// Login is The first <see cref="IPersistenceService"/> method to call.
    /// The supplied credentials are presented to the IPersistenceServer's
    /// <see cref="IPersistenceServer.Authorizer"/> for approval.
    /// </remarks>
    ///
    /// <param name="pCredential">
    /// User credentials of type <see cref="ILoginCredential"/> understood by the IPersistentServer's current
    /// <see cref="IAuthorizer"/>. If null, the IPersistenceServer uses its truted context.
    /// </param>
    ///
    /// <returns>
    /// A new <see cref="SessionBundle"/> opaque to the caller.
    /// </returns>
    /// <exception cref="PersistenceServerException" />
    /// 
    [OperationContract]
    [FaultContract(typeof(PersistenceServerFault))]
    [NetDataContractFormat]
    SessionBundle Login(ILoginCredential pCredential);

    /// <summary>
    /// Logout from the PersistenceService.
    /// </summary>
    ///
    /// <remarks>
    /// Logout closes a session, after which the supplied <see cref="SessionBundle"/>
    /// will no longer be valid.
    /// 
    /// The client may not call ANY IPS methods after successful logout.  The PS will throw an 
    /// exception (SecurityException) if attempted.
    /// </remarks>
    /// 
    /// <param name="pSessionBundle">
    /// Opaque object returned from successful Login.
    /// </param>
    /// 
    /// <returns>
    /// Called <see cref="IAuthorizer.Cleanup"/> successfully.
    /// </returns>
    /// <exception cref="PersistenceServerException" />
    /// 
    [OperationContract]
    [FaultContract(typeof(PersistenceServerFault))]
    [NetDataContractFormat]
    bool Logout(SessionBundle pSessionBundle);

    /// <summary>
    /// Returns true if a registered <see cref="IDataSource"/> supports a <see cref="IDataSourceKey"/>.
    /// </summary>
    /// 
    /// <exception cref="PersistenceServerException" />
    /// 
    [OperationContract]
    [FaultContract(typeof(PersistenceServerFault))]
    DataSourceKeyStatus CheckDataSourceKey(string pDataSourceKeyName);

    /// <summary>
    /// Fetch an <see cref="EntityDataSet"/> 
    /// </summary>
    /// 
    /// <param name="pBundle">
    /// The <see cref="SessionBundle"/> returned by Login.
    /// </param>
    /// 
    /// <param name="pEntityQuery">
    /// The <see cref="IEntityQuery"/> to execute.
    /// </param>
    /// 
    /// <returns>
    /// An <see cref="EntityDataSetSurrogate"/>.
    /// </returns>
    ///
    /// <exception cref="PersistenceServerException" />
    /// 
    [OperationContract]
    [FaultContract(typeof(PersistenceServerFault))]
    [NetDataContractFormat]
    EntityDataSetSurrogate Fetch(
      SessionBundle     pBundle, 
      IEntityQuery pEntityQuery);

    /// <summary>
    /// Save changes  
    /// </summary>
    /// 
    /// <param name="pBundle">
    /// The <see cref="SessionBundle"/> returned by Login.
    /// </param>
    /// 
    /// <param name="pEntityDataSetSurrogate">
    /// An <see cref="EntityDataSetSurrogate"/>, whose original and current versions 
    /// represent the changes to be saved.
    /// </param>
    /// 
    /// <param name="pSaveOptions">
    /// The <see cref="SaveOptions"/>.
    /// </param>
    /// 
    /// <returns>
    /// An <see cref="EntityDataSetSurrogate"/>.
    /// </returns>
    ///
    /// <remarks>
    /// Any conflicts are expressed in the resulting EDS.
    /// </remarks>
    /// 
    /// <exception cref="PersistenceServerException" />
    /// 
    [OperationContract]
    [FaultContract(typeof(PersistenceServerFault))]
    [NetDataContractFormat]
    EntityDataSetSurrogate SaveChanges(
      SessionBundle            pBundle, 
      EntityDataSetSurrogate pEntityDataSetSurrogate,
      SaveOptions            pSaveOptions);

    /// <summary>
    /// Return the real ids for the unique ids supplied.
    /// </summary>
    /// 
    /// <param name="pUniqueIdCollectionMap">
    /// See <see cref="IPersistenceManager.GetRealIdMap"/>.
    /// </param>
    /// 
    /// <returns>
    /// <see cref="UniqueIdMap"/>
    /// </returns>
    ///
    /// <exception cref="PersistenceServerException" />
    /// 
    [OperationContract]
    [FaultContract(typeof(PersistenceServerFault))]
    [NetDataContractFormat]
    UniqueIdMap GetRealIdMap(
      IDictionary<IDataSourceKey, UniqueIdCollection> pUniqueIdCollectionMap);

    /// <summary>
    /// Invoke a method on a specific server object.
    /// </summary>
    ///
    /// <param name="pSessionBundle">
    /// Opaque object returned from successful Login.
    /// </param>
    /// 
    /// <param name="pDelegateType">
    /// If the client requested an asynchronous call, this identifies the <see cref="Delegate"/> type to be executed after
    /// the method returns. Null otherwise.
    /// </param> 
    /// 
    /// <param name="pTypeName">
    /// Type name, a <see cref="String"/>, to identify the server object. (Invisible to developer.)
    /// </param>  
    /// 
    /// <param name="pMethodName">
    /// Method name, a <see cref="String"/>, to identify the server method. (Invisible to developer.)
    /// </param>  
    /// 
    /// <param name="pArgs">
    /// Arguments to the method.
    /// </param>
    /// 
    /// <returns>
    /// The return value from the method, if any.
    /// </returns>
    ///
    /// <exception cref="PersistenceServerException" />
    /// 
    [OperationContract]
    [FaultContract(typeof(PersistenceServerFault))]
    [NetDataContractFormat]
    object InvokeServerMethod(SessionBundle pSessionBundle, Type pDelegateType, string pTypeName, string pMethodName, params object[] pArgs);

    [OperationContract]
    [FaultContract(typeof(PersistenceServerFault))]
    [NetDataContractFormat]
    List<SubscriberCompany> GetUserCompanyList(SessionBundle pSessionBundle);

    [OperationContract]
    [FaultContract(typeof(PersistenceServerFault))]
    [NetDataContractFormat]
    void SetSubscriberCompanyId(SessionBundle pSessionBundle, Guid SubscriberCompanyId);

    [OperationContract]
    [FaultContract(typeof(PersistenceServerFault))]
    [NetDataContractFormat]
    void LogComment(SessionBundle pSessionBundle, Guid assignmentId, Guid userId, string comment, bool isNote = false, Guid? processTypeId = null, int? noteNbr = null, bool? isManual = null);

  }
}
