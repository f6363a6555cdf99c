/*
 * Declares asynchronous entity-manager operations in the Begin/End pattern: each Begin method
 * takes a callback and user state and returns an IAsyncResult, which the matching End method
 * receives to yield the outcome. The operations cover connecting, login and logout, running
 * queries, saving changes, invoking a server method by type and method name, forcing id fixup and
 * refetching entities by key.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Asynchronous operations of an entity manager.
  /// </summary>
  public interface IEntityManagerAsync {
    IAsyncResult BeginConnect(AsyncCallback asyncCallback, object userState);
    void EndConnect(IAsyncResult asyncResult);
    IAsyncResult BeginLogin(ILoginCredential credential, AsyncCallback asyncCallback, object userState);
    SessionBundle EndLogin(IAsyncResult asyncResult);
    IAsyncResult BeginLogout(AsyncCallback asyncCallback, object userState);
    void EndLogout(IAsyncResult asyncResult);
    IAsyncResult BeginExecuteQuery(IEntityQuery query, AsyncCallback asyncCallback, object userState);
    IEnumerable EndExecuteQuery(IAsyncResult asyncResult);
    /// <summary>
    /// The generic pair returns IEnumerable&lt;T&gt; from a typed query, while the untyped pair
    /// above returns a plain IEnumerable.
    /// </summary>
    IAsyncResult BeginExecuteQuery<T>(IEntityQuery<T> query, AsyncCallback asyncCallback, object userState);
    IEnumerable<T> EndExecuteQuery<T>(IAsyncResult asyncResult);
    IAsyncResult BeginSaveChanges(IEnumerable entities, SaveOptions saveOptions, AsyncCallback asyncCallback, object userState);
    SaveResult EndSaveChanges(IAsyncResult asyncResult);
    IAsyncResult BeginInvokeServerMethod(string typeName, string methodName, AsyncCallback callback, object userState, params object[] userArguments);
    object EndInvokeServerMethod(IAsyncResult asyncResult);
    IAsyncResult BeginForceIdFixup(AsyncCallback asyncCallback, object userState);
    void EndForceIdFixup(IAsyncResult asyncResult);
    IAsyncResult BeginRefetchEntities(EntityKeyList entityKeys, MergeStrategy mergeStrategy, AsyncCallback asyncCallback, object userState);
    void EndRefetchEntities(IAsyncResult asyncResult);
  }
}
