/*
 * Declares the entity server's operations twice: as an internal synchronous contract, and as a
 * public WCF service contract that uses the asynchronous Begin/End pattern with declared fault
 * types. A SessionBundle returned by login is passed to logout, fetch and server-method calls.
 * Saves and id fixups exchange work-state objects instead. Only the asynchronous contract can
 * check a data source key by name.
 */
using System;
using System.ServiceModel;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Synchronous counterpart whose InvokeServerMethod takes its arguments as params, while the
  /// asynchronous version takes a plain object array before the callback.
  /// </summary>
  internal interface IEntityServerContract {
    SessionBundle Login(ILoginCredential credential);
    SessionBundle LoginSession(Guid sessionKey);
    bool Logout(SessionBundle sessionBundle);
    DataQueryResultCollection Fetch(SessionBundle bundle, IEntityQuerySurrogate entityQuerySurrogate);
    SaveWorkState SaveChanges(SaveWorkState workState);
    IdFixupWorkState GetRealIdMap(IdFixupWorkState workState);
    InvokeServerMethodResult InvokeServerMethod(SessionBundle sessionBundle, ITypeWrapper entityManagerType, string typeName, string methodName, params object[] args);
  }

  /// <summary>
  /// Asynchronous service contract of the entity server.
  /// </summary>
  [ServiceKnownType("GetServiceKnownTypes", typeof(KnownTypeHelper))]
  [ServiceContract(Name = "EntityServer", Namespace = "http://fensafen.com/EntityModel")]
  public interface IEntityServerContractAsync {
    /// <summary>
    /// AsyncPattern makes WCF treat this Begin method and its End partner as one Login operation,
    /// which can fault with either EntityServerFault or LoginFault.
    /// </summary>
    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(EntityServerFault))]
    [FaultContract(typeof(LoginFault))]
    IAsyncResult BeginLogin(ILoginCredential credential, AsyncCallback callback, object asyncState);
    SessionBundle EndLogin(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(EntityServerFault))]
    IAsyncResult BeginLogout(SessionBundle sessionBundle, AsyncCallback callback, object asyncState);
    bool EndLogout(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(EntityServerFault))]
    IAsyncResult BeginCheckDataSourceKey(string dataSourceKeyName, AsyncCallback callback, object asyncState);
    DataSourceKeyStatus EndCheckDataSourceKey(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(EntityServerFault))]
    IAsyncResult BeginFetch(SessionBundle bundle, IEntityQuerySurrogate entityQuerySurrogate, AsyncCallback callback, object asyncState);
    DataQueryResultCollection EndFetch(IAsyncResult result);

    /// <summary>
    /// Saving takes no separate SessionBundle parameter, and SaveWorkState is both the request and
    /// the reply.
    /// </summary>
    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(EntityServerFault))]
    IAsyncResult BeginSaveChanges(SaveWorkState workState, AsyncCallback callback, object asyncState);
    SaveWorkState EndSaveChanges(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(EntityServerFault))]
    IAsyncResult BeginGetRealIdMap(IdFixupWorkState workState, AsyncCallback callback, object asyncState);
    IdFixupWorkState EndGetRealIdMap(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(EntityServerFault))]
    IAsyncResult BeginInvokeServerMethod(SessionBundle sessionBundle, ITypeWrapper entityManagerType, string typeName, string methodName, object[] args, AsyncCallback callback, object asyncState);
    InvokeServerMethodResult EndInvokeServerMethod(IAsyncResult result);
  }
}
