/*
 * Adds remote-service behaviour to the entity server proxy. Connect resolves the entity server
 * name through the shared entity service proxy. CheckConnection sorts call failures into ones
 * retried after a reconnect and ones that are thrown. Timeouts and communication or serialization
 * errors trigger ForceReconnect, which subclasses implement, and are returned so the caller's loop
 * tries again; server faults are converted to the exceptions they describe and thrown.
 */
using System;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.Threading;
using FensaFen.Core;
using System.Reflection;
using FensaFen.EntityModel.WcfExtensions;

namespace FensaFen.EntityModel {
  abstract internal class RemoteEntityServerProxyBase : EntityServerProxy {

    protected String _serviceName;
    protected SynchronizationContext _syncContext;
    protected static Object __lockObject = new Object();
    #region  Ctor, dtor

    public RemoteEntityServerProxyBase(string dataSourceExtension, String compositionContextName)
      : base(dataSourceExtension, compositionContextName, true) {
    }

    #endregion
      
    #region Public properties

    public String ServiceUri { get; protected set; }
    
    #endregion

    /// <summary>
    ///   Shadow methods for connecting and disconnecting from the EntityService on the client.
    ///   These methods are overriden only by RemoteEntityServerProxy which require overt 
    ///   connection and disconnection to entity service.
    /// </summary>
    public override void Connect(ConnectAction action) {
      // Each requested phase runs in the order Pre, Async, Post; the flags can be combined, so one
      // call may run all three.
      if ((action & ConnectAction.PreAction) == ConnectAction.PreAction) {
        RemoteEntityServiceProxyBase.Instance.Initialize();
      }
      if ((action & ConnectAction.AsyncAction) == ConnectAction.AsyncAction) {
        // get the serviceName - retry once on failure, then check the entity service connection.
        for (var i = 0; i < 2; i++) {
          try {
            _serviceName = RemoteEntityServiceProxyBase.Instance.GetEntityServerName(this.DataSourceExtension, this.CompositionContextName).EntityServerName;
          } catch (Exception e) {
            if (i == 1) RemoteEntityServiceProxyBase.Instance.CheckEntityServiceConnection(e);
            continue;
          }
          break;
        }
      }
      if ((action & ConnectAction.PostAction) == ConnectAction.PostAction) {
        // Creates the entity server client, which reads _serviceName when first created, so the
        // Async phase must have run before.
        GetEntityServer();
      }

    }

    protected override Exception CheckConnection(Exception pException) {
      // Returned exceptions are retried by the caller; thrown ones end the call.
      if (pException is TimeoutException) {
        ForceReconnect();
        return pException;
      } else if (pException is FaultException<EntityServerFault>) {
        // Server side Exceptions
        throw BuildEntityServerException((FaultException<EntityServerFault>)pException);
      } else if (pException is FaultException<LoginFault>) {
        throw BuildLoginException ((FaultException<LoginFault>) pException);
      } else if (pException is FaultException) {
        // This must stay after the typed fault checks and before the CommunicationException
        // branch: FaultException derives from CommunicationException, so moving it lower would
        // make faults reconnect and retry.
        throw pException;
      } else if (pException is CommunicationException) {
        ForceReconnect();
        return pException;
      } else if (pException is System.Runtime.Serialization.SerializationException) {
        ForceReconnect();
        return pException;
      }
      else if(pException is TargetInvocationException && pException.InnerException != null) {
        // The reflection wrapper is stripped so the caller sees the underlying error.
        throw pException.InnerException;
      } else {
        throw pException;
      }
    }
    /// <summary>
    /// The typed fault's detail converts itself back into an exception, which CheckConnection then
    /// throws.
    /// </summary>
    private Exception BuildEntityServerException(FaultException<EntityServerFault> pException) {
      EntityServerFault fault = pException.Detail;
      return fault.ToException();
    }

    private Exception BuildLoginException(FaultException<LoginFault> pException) {
      LoginFault fault = pException.Detail;
      return fault.ToException();
    }
    protected abstract void ForceReconnect();
  }
}
