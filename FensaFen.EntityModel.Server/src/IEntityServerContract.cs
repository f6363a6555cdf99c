using System;



using System.ServiceModel;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Linq;

using FensaFen.Validation;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// The WCF Contract for the EntityServer.
  /// Register all known persistable types with the WCF KnownType mechanism.
  /// </summary>
  [ServiceContract(Namespace = "http://fensafen.com/EntityModel", Name = "EntityServer"),
  ServiceKnownType("GetServiceKnownTypes", typeof(KnownTypeHelper))]
  public interface IEntityServerContract {

    #region Login/Logout

    /// <summary>
    /// Attempts to Log into the EntityServer. Returns a "SessionBundle" if the
    /// login is successful and null otherwise.
    /// </summary>
    /// <param name="credential"></param>
    /// <returns></returns>
    [OperationContract,
     FaultContract(typeof(EntityServerFault)),
     FaultContract(typeof(LoginFault))]
    SessionBundle Login(ILoginCredential credential);

    /// <summary>
    /// Restablishes a login for a Client that has been disconnected - typically for WebClients due to new WebPages being loaded.
    /// The SessionKey is saved to Silverlight isolated storage.
    /// Entities that remained in Cache when the User disconnected can then be RefreshedFromServer.
    /// </summary>
    /// <param name="sessionKey"></param>
    /// <returns></returns>
    [OperationContract,
     FaultContract(typeof(EntityServerFault)),
     FaultContract(typeof(LoginFault))]
    SessionBundle LoginSession(Guid sessionKey);

    /// <summary>
    /// Called to LogOut from the EntityServer.
    /// </summary>
    /// <param name="sessionBundle"></param>
    /// <returns></returns>
    [OperationContract,
    FaultContract(typeof(EntityServerFault))]
    bool Logout(SessionBundle sessionBundle);
    #endregion

    /// <summary>
    /// Execute fetch queries and return an array of DataQueryResults.
    /// </summary>
    /// <param name="bundle"></param>
    /// <returns></returns>
    [OperationContract,
     FaultContract(typeof(EntityServerFault))]
    DataQueryResultCollection Fetch(SessionBundle bundle, IEntityQuerySurrogate entityQuerySurrogate);

    /// <summary>
    /// Executes a save request and returns the result.
    /// </summary>
    /// <param name="workState"></param>
    /// <returns></returns>
    [OperationContract,
     FaultContract(typeof(EntityServerFault))]
    SaveWorkState SaveChanges(SaveWorkState workState);

    /// <summary>
    /// Returns a map of tempIds->realIds. Temporary permanentIds are used
    /// when an EntityManager is created with the 'identitySimulation' flag
    /// set to true.  This allows any server generated fields in the save to 
    /// be updated.
    /// </summary>
    /// <param name="workState"></param>
    /// <returns></returns>
    [OperationContract,
     FaultContract(typeof(EntityServerFault))]
    IdFixupWorkState GetRealIdMap(IdFixupWorkState workState);

    /// <summary>
    /// Calls given method on the service.
    /// </summary>
    /// <param name="sessionBundle"></param>
    /// <param name="workState"></param>
    /// <returns></returns>
    [OperationContract,
     FaultContract(typeof(EntityServerFault))]
    InvokeServerMethodResult InvokeServerMethod(SessionBundle sessionBundle, InvokeServerMethodWorkState workState);

  }
}
