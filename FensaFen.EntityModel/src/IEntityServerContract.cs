/*
 * Defines the WCF contract for the entity server. Login by credential or by session key returns a
 * SessionBundle, which Logout, Fetch and InvokeServerMethod take as an argument. SaveChanges and
 * GetRealIdMap instead pass a work-state object in and get one back. Known types are resolved
 * through KnownTypeHelper.GetServiceKnownTypes.
 */
using System;
using System.ServiceModel;
using FensaFen.Core;

namespace FensaFen.EntityModel {

    /// <summary>
    /// Contract for the server entity provider. 
    /// </summary>
    [ServiceContract(Name = "EntityServer", Namespace = "http://fensafen.com/EntityModel")]
    [ServiceKnownType("GetServiceKnownTypes", typeof(KnownTypeHelper))] 
    public interface IEntityServerContract {

        /// <summary>
        /// Only the two login operations also declare LoginFault; every operation declares
        /// EntityServerFault.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(EntityServerFault))]
        [FaultContract(typeof(LoginFault))]
        SessionBundle Login(ILoginCredential credential);

        [OperationContract]
        [FaultContract(typeof(EntityServerFault))]
        [FaultContract(typeof(LoginFault))]
        SessionBundle LoginSession(Guid sessionKey);

        [OperationContract]
        [FaultContract(typeof(EntityServerFault))]
        bool Logout(SessionBundle sessionBundle);

        [OperationContract]
        [FaultContract(typeof(EntityServerFault))]
        DataQueryResultCollection Fetch(SessionBundle bundle, IEntityQuerySurrogate entityQuerySurrogate);

        [OperationContract]
        [FaultContract(typeof(EntityServerFault))]
        SaveWorkState SaveChanges(SaveWorkState workState);

        [OperationContract]
        [FaultContract(typeof(EntityServerFault))]
        IdFixupWorkState GetRealIdMap(IdFixupWorkState workState);

        /// <summary>
        /// The target method is named by type and method strings, and its arguments travel as an
        /// object array.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(EntityServerFault))]
        InvokeServerMethodResult InvokeServerMethod(SessionBundle sessionBundle, ITypeWrapper entityManagerType, 
            string typeName, string methodName, params object[] args);
    }

}
