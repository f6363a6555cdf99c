using System;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel {

  /// <summary>
  /// This interface contains methods for creating client side Async calls.
  /// </summary>
  public interface IEntityManagerAsync {

    /// <summary>
    /// Starts an Asynchronous Connect.
    /// </summary>
    /// <param name="asyncCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    IAsyncResult BeginConnect(AsyncCallback asyncCallback, Object userState);

    /// <summary>
    /// Ends an Asynchronous Connect.
    /// </summary>
    /// <param name="asyncResult"></param>
    void EndConnect(IAsyncResult asyncResult);

    /// <summary>
    /// Starts an Asynchronous Login.
    /// </summary>
    /// <param name="credential"></param>
    /// <param name="asyncCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    IAsyncResult BeginLogin(ILoginCredential credential, AsyncCallback asyncCallback, Object userState);

    /// <summary>
    /// Ends an Asynchronous Login.
    /// </summary>
    /// <param name="asyncResult"></param>
    /// <returns></returns>
    SessionBundle EndLogin(IAsyncResult asyncResult);

    /// <summary>
    /// Starts an Asynchronous Logout.
    /// </summary>
    /// <param name="asyncCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    IAsyncResult BeginLogout(AsyncCallback asyncCallback, Object userState);

    /// <summary>
    /// Ends an Asynchronous Logout.
    /// </summary>
    /// <param name="asyncResult"></param>
    void EndLogout(IAsyncResult asyncResult);

    /// <summary>
    /// Starts an Asynchronous Query.
    /// </summary>
    /// <param name="query"></param>
    /// <param name="asyncCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    IAsyncResult BeginExecuteQuery(IEntityQuery query, AsyncCallback asyncCallback, Object userState);

    /// <summary>
    /// Ends an Asynchronous Query.
    /// </summary>
    /// <param name="asyncResult"></param>
    /// <returns></returns>
    IEnumerable EndExecuteQuery(IAsyncResult asyncResult);

    /// <summary>
    /// Starts an Asynchronous Query.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="query"></param>
    /// <param name="asyncCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    IAsyncResult BeginExecuteQuery<T>(IEntityQuery<T> query, AsyncCallback asyncCallback, Object userState);

    /// <summary>
    /// Ends an Asynchronous Query.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="asyncResult"></param>
    /// <returns></returns>
    IEnumerable<T> EndExecuteQuery<T>(IAsyncResult asyncResult);

    /// <summary>
    /// Starts an Asynchronous Save.
    /// </summary>
    /// <param name="entities"></param>
    /// <param name="saveOptions"></param>
    /// <param name="asyncCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    IAsyncResult BeginSaveChanges(IEnumerable entities, SaveOptions saveOptions, AsyncCallback asyncCallback, Object userState);

    /// <summary>
    /// Ends an Asynchronous Save.
    /// </summary>
    /// <param name="asyncResult"></param>
    /// <returns></returns>
    SaveResult EndSaveChanges(IAsyncResult asyncResult);

    /// <summary>
    /// Starts an Asynchronous Invoke.
    /// </summary>
    /// <param name="typeName"></param>
    /// <param name="methodName"></param>
    /// <param name="callback"></param>
    /// <param name="userState"></param>
    /// <param name="userArguments"></param>
    /// <returns></returns>
    IAsyncResult BeginInvokeServerMethod(String typeName, String methodName, AsyncCallback callback, Object userState, params Object[] userArguments);

    /// <summary>
    /// Ends an Asynchronous Invoke.
    /// </summary>
    /// <param name="asyncResult"></param>
    /// <returns></returns>
    Object EndInvokeServerMethod(IAsyncResult asyncResult);

    /// <summary>
    /// Starts a Call to EM.ForceIdFixup()
    /// </summary>
    /// <param name="asyncCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    IAsyncResult BeginForceIdFixup(AsyncCallback asyncCallback, Object userState);

    /// <summary>
    /// Async version of EntityManager.ForceIdFixup method.
    /// </summary>
    /// <param name="asyncResult"></param>
    void EndForceIdFixup(IAsyncResult asyncResult);

    /// <summary>
    /// Starts a call to BeginRefetchEntities.
    /// </summary>
    /// <param name="entityKeys"></param>
    /// <param name="mergeStrategy"></param>
    /// <param name="asyncCallback"></param>
    /// <param name="userState"></param>
    /// <returns></returns>
    IAsyncResult BeginRefetchEntities(EntityKeyList entityKeys, MergeStrategy mergeStrategy, AsyncCallback asyncCallback, Object userState);

    /// <summary>
    /// Async version of EntityManager.RefetchEntities.
    /// </summary>
    /// <param name="asyncResult"></param>
    void EndRefetchEntities(IAsyncResult asyncResult);
  }

}
