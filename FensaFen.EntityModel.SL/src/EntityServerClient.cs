/*
 * Turns an asynchronous WCF service proxy into blocking calls by starting each operation with its
 * Begin method and then calling the matching End method right away. The constructor and Reconnect
 * both build the proxy through Initialize, which also records the resolved ServiceUri. Every call
 * goes through the shared _proxy field. Login also turns some communication failures into
 * exceptions with clearer messages.
 */
using System;
using System.ServiceModel;
using FensaFen.Core;
using FensaFen.EntityModel.Communication;
using FensaFen.Linq.Expression;
using FensaFen.Linq.Query;
using FensaFen.EntityModel.WcfExtensions;

namespace FensaFen.EntityModel {
  internal class EntityServerClient : IEntityServerContract {

    
    /// <summary>
    /// Initialize replaces this field, so after a Reconnect that rebuilds it, later calls use the
    /// new channel.
    /// </summary>
    private IEntityServerContractAsync _proxy;
    private string _serviceName;
    
    public EntityServerClient(string serviceName) {
      _serviceName = serviceName;
      Initialize();
    }

    public void Reconnect() {
      // The proxy is rebuilt only when AbortChannelIfNeeded returns true; otherwise the current
      // proxy is kept.
      if (((ICommunicationObject)_proxy).AbortChannelIfNeeded()) {
        _proxy = null;
        Initialize();
      }
    }

    public string ServiceUri { get; private set; }

    private void Initialize() {
      string uri;
      // The factory hands back the resolved URI through the out parameter, so ServiceUri always
      // matches the current proxy.
      _proxy = WcfProxyFactory.GetProxy<IEntityServerContractAsync>(_serviceName, out uri);
      ServiceUri = uri;
    }

    public SessionBundle Login(ILoginCredential credential) {
      // No callback or state is passed, because EndLogin below waits for the result and rethrows
      // any failure.
      IAsyncResult ar = _proxy.BeginLogin(credential, null, null);
      try {
        return _proxy.EndLogin(ar);
      } catch (CommunicationException ex) {
        // The exact type check means only a plain CommunicationException gets the no-response
        // message; subclasses such as FaultException take the else branch.
        if (ex.GetType() == typeof(CommunicationException)) {
          var msg = "The Login could not be completed because the server did not respond.  Check that the server is available and contains a clientApplicationType='Silverlight' configuration setting.";
          throw new CommunicationException(msg, ex);
        } else {
          if (ex is FaultException) {
            // These message checks pick a login-specific EntityServerException. Any other fault is
            // rethrown unchanged with its stack trace.
            if (ex.Message.Contains(":credential")) {
              var msg = "The Login could not be completed because the ILoginCredential was not recognized by the server. Make sure that your custom ILoginCredential is serializable, and defined on both client and server.";
              throw new EntityServerException(msg, ex, PersistenceOperation.Login, PersistenceFailure.Other);
            }
            if (ex.Message.Contains(":LoginResult")) {
              var msg = "The Login could not be completed because the IPrincipal and/or IIdentity returned from the server could not be received. Make sure that your custom IPrincipal and IIdentity implementations are serializable, and defined on both client and server.";
              throw new EntityServerException(msg, ex, PersistenceOperation.Login, PersistenceFailure.Other);
            }
          }
          throw;
        }
      }
    }

    public SessionBundle LoginSession(Guid sessionKey) {
      // This method always throws.
      throw new NotImplementedException("Not implemented in Silverlight");
    }

    public bool Logout(SessionBundle bundle) {
      var ar = _proxy.BeginLogout(bundle, null, null);
      return _proxy.EndLogout(ar);
    }

    public DataSourceKeyStatus CheckDataSourceKey(string dataSourceKey) {
      var ar = _proxy.BeginCheckDataSourceKey(dataSourceKey, null, null);
      return _proxy.EndCheckDataSourceKey(ar);
    }

    public IdFixupWorkState GetRealIdMap(IdFixupWorkState workState) {
      var ar = _proxy.BeginGetRealIdMap(workState, null, null);
      return _proxy.EndGetRealIdMap(ar);
    }

    public DataQueryResultCollection Fetch(SessionBundle bundle, IEntityQuerySurrogate query) {
      var ar = _proxy.BeginFetch(bundle, query, null, null);
      return _proxy.EndFetch(ar);
    }

    public SaveWorkState SaveChanges(SaveWorkState workState) {
      var ar = _proxy.BeginSaveChanges(workState, null, null);
      return _proxy.EndSaveChanges(ar);
    }

    public InvokeServerMethodResult InvokeServerMethod(SessionBundle sessionBundle, ITypeWrapper entityManagerType, 
      string typeName, string methodName, params object[] args) { 
      // The params array is handed on as one array argument to the Begin call.
      var ar = _proxy.BeginInvokeServerMethod(sessionBundle, entityManagerType, typeName, methodName, args, null, null);
      return _proxy.EndInvokeServerMethod(ar);
    }
  }
}
