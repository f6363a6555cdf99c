/*
 * Connects a client to a remote entity server over WCF in two stages. First, a shared entity
 * service proxy for the service key is initialized and asked for the name of the entity server
 * that serves this data source and composition context. Then a channel to that server is created
 * lazily and cached. CheckConnection sorts failures: timeouts, communication errors without a
 * serialization cause, and bare serialization errors force a reconnect and are returned, while
 * server and login faults become typed exceptions and everything else is rethrown. Connect's
 * stages run in order because GetEntityServer uses the server name stored by the async stage.
 */
namespace FensaFen.EntityModel {
  using System;
  using System.Linq;
  using System.Reflection;
  using System.Runtime.Serialization;
  using System.ServiceModel;
  using System.Threading;

  using FensaFen.Core;
  using FensaFen.Core.Composition;
  using FensaFen.EntityModel.WcfExtensions;
  
  /// <summary>
  /// Proxy used to connect to an EntityServer.
  /// </summary>
  internal abstract class RemoteEntityServerProxyBase : EntityServerProxy {

    /// <summary>
    /// Set by the async stage of Connect and passed to WcfProxyFactory by GetEntityServer, so that
    /// stage must have run before the first channel is built.
    /// </summary>
    protected string _serviceName;
    protected SynchronizationContext _syncContext;

    /// <summary>
    /// Initializes a new instance of the <see cref="RemoteEntityServerProxyBase" /> class.
    /// </summary>
    /// <param name="dataSourceExtension">The data source extension.</param>
    /// <param name="compositionContextName">The name of the CompositionContext</param>
    /// <param name="serviceKey">The wcf service key</param>
    public RemoteEntityServerProxyBase(string dataSourceExtension, string compositionContextName, string serviceKey)
      : base(dataSourceExtension, compositionContextName, serviceKey, true) {
    }

    /// <summary>
    /// The URI of the EntityServer service we are using.
    /// </summary>
    /// <value>The URI of the service.</value>
    public string ServiceUri { get; protected set; }


    /// <summary>
    /// Looked up on every access in a static map keyed by service key, so all server proxies with
    /// the same key share one entity service proxy and its channel.
    /// </summary>
    public RemoteEntityServiceProxy EntityService {
      get {
        return RemoteEntityServiceProxyBase.GetInstance(base.ServiceKey);
      }
    } 

    /// <summary>
    /// Connect to the server.
    /// </summary>
    public override void Connect(ConnectAction action) {

      // ConnectAction is tested as flags, so one call can run any mix of the three stages, always
      // in the order pre, async, post.
      if ((action & ConnectAction.PreAction) == ConnectAction.PreAction) {
        this.EntityService.Initialize();
      }

      if ((action & ConnectAction.AsyncAction) == ConnectAction.AsyncAction) { 
        // At most two attempts. If i=0 throws, the entity service channel is re-initialized and
        // the loop continues. If i=1 also throws, CheckEntityServiceConnection throws an
        // EntityServerConnectionException with a diagnostic message. Any success breaks out.
        for (int i = 0; i < 2; i++) { 
          try {
            _serviceName = this.EntityService.GetEntityServerName(this.DataSourceExtension, this.CompositionContextName).EntityServerName;
          } catch (Exception e) {
            if (i == 1) { 
              this.EntityService.CheckEntityServiceConnection(e);
            } else {
              this.EntityService.Initialize();
            }
            continue;
          }
          break;
        }
      }

      // Building the channel here creates and caches the server proxy and sets ServiceUri as part
      // of connecting.
      if ((action & ConnectAction.PostAction) == ConnectAction.PostAction) {
        IEntityServerContract entityServer = this.GetEntityServer();
      }
    }

    /// <summary>
    /// Returns the exception only for cases treated as transient, after forcing a reconnect so a
    /// retry gets a fresh channel; every other case throws.
    /// </summary>
    protected override Exception CheckConnection(Exception pException) {
      if (pException is System.TimeoutException) {
        ForceReconnect();
        return pException;
      }

      // Order matters. FaultException<T> derives from FaultException, and FaultException derives
      // from CommunicationException, so the typed checks must come first or those faults would be
      // rethrown untouched or treated as reconnectable.
      if (pException is FaultException<EntityServerFault>) {
        throw BuildEntityServerException((FaultException<EntityServerFault>)pException);
      }

      if (pException is FaultException<LoginFault>) {
        throw BuildLoginException((FaultException<LoginFault>)pException);
      }

      if (pException is FaultException) {
        throw pException;
      }

      if (pException is System.ServiceModel.CommunicationException) {
        // A serialization failure inside a communication error is reported with the probe assembly
        // list rather than retried by reconnecting.
        if (pException.InnerException is System.Runtime.Serialization.SerializationException) {
          throw BuildSerializationException(pException.InnerException as SerializationException);
        } else {
          ForceReconnect();
          return pException;
        }
      }

      if (pException is System.Runtime.Serialization.SerializationException) {
        ForceReconnect();
        return pException;
      }

      // Unwraps one level of TargetInvocationException so the caller sees the exception thrown by
      // the invoked code.
      if (pException is TargetInvocationException && pException.InnerException != null) {
        throw pException.InnerException;
      } else {
        throw pException;
      }
    }

    protected abstract void ForceReconnect();

    /// <summary>
    /// Build an EntityServerException from an EntityServerFault.
    /// </summary>
    /// <param name="pException">The exception with the EntityServerFault.</param>
    /// <returns>The constructed exception.</returns>
    private Exception BuildEntityServerException(FaultException<EntityServerFault> pException) {
      var lServerError = pException.Detail;
      var lException = lServerError.ToException();
      return lException;
    }

    private Exception BuildLoginException(FaultException<LoginFault> pException) {
      var lServerError = pException.Detail;
      return lServerError.ToException();
    }

    private Exception BuildSerializationException(SerializationException exception) {
      int ix = exception.Message.IndexOf(". ");
      string message = ix>0 ? exception.Message.Substring(0, ix + 1) : exception.Message;
      ix = message.IndexOf("with data contract name");
      if (ix > 0) { 
        message = message.Substring(0, ix) + "is not known to the serializer.";
      }
      if (CompositionHost.Instance.ProbeAssemblies.Count == 0) { 
        message += " *** No probe assemblies were found during initialization, and your entity model and known types were not discovered.  Check that your CompositionHost.SearchPatterns are correct.  Also see the debug log to check for assembly load errors.";
      } else { 
        // Each assembly's full name is cut at the first comma, leaving only its simple name in the
        // list.
        message += " The following probe assemblies were found during initialization: " + CompositionHost.Instance.ProbeAssemblies.Select(a => a.FullName.Substring(0, a.FullName.IndexOf(","))).ToAggregateString(", ");
        message += ".  Make sure that the assemblies holding your entity model and other known types are in this list.  Check that your CompositionHost.SearchPatterns are correct.  Also see the debug log to check for assembly load errors."; 
      }
      // Returned to CheckConnection, which throws it.
      return new EntityServerException(message, exception, PersistenceOperation.Other, PersistenceFailure.Other);
    }

    protected static object __lockObject = new object();
  }

  
  /// <summary>
  /// Adds channel ownership: the server proxy is created, fault-watched and replaced here.
  /// </summary>
  internal class RemoteEntityServerProxy : RemoteEntityServerProxyBase {

    public RemoteEntityServerProxy(string dataSourceExtension, string compositionContextName, string serviceKey) 
      : base(dataSourceExtension, compositionContextName, serviceKey) { }

    /// <summary>
    /// Creates the channel only when none is cached, and attaches the Faulted handler once per
    /// created channel.
    /// </summary>
    protected internal override IEntityServerContract GetEntityServer() {
      // Get the actual service proxy.
      if (_entityServer == null) {
        string serviceUri;
        _entityServer = WcfProxyFactory.GetProxy<IEntityServerContract>(_serviceName, this.ServiceKey, out serviceUri);
        this.ServiceUri = serviceUri;
        AddFaultHandler();
      }
      return _entityServer;
    }

    /// <summary>
    /// First pings the shared entity service. The server channel is dropped and rebuilt only when
    /// AbortChannelIfNeeded returns true; otherwise the existing channel is kept.
    /// </summary>
    protected override void ForceReconnect() {
      EntityService.Reconnect();
      if (ProxyExtensionFns.AbortChannelIfNeeded((ICommunicationObject)_entityServer)) {
        // The handler is detached before the field is cleared, so the old channel no longer calls
        // back into this proxy.
        RemoveFaultHandler();
        _entityServer = null;
        GetEntityServer();
      }
    }

    private void AddFaultHandler() {
      var lCOb = _entityServer as ICommunicationObject;
      if (lCOb != null) {
        // Delegates made from the same instance method compare equal, which lets the -= in
        // RemoveFaultHandler detach this handler.
        lCOb.Faulted += new EventHandler(Proxy_Faulted);
      }
    }

    private void RemoveFaultHandler() {
      var lCOb = _entityServer as ICommunicationObject;
      if (lCOb != null) {
        lCOb.Faulted -= new EventHandler(Proxy_Faulted);
      }
    }

    /// <summary>
    /// A faulted WCF channel cannot be used again, so the fault event triggers a reconnect.
    /// </summary>
    private void Proxy_Faulted(object sender, EventArgs e) {
      ForceReconnect();
    }
  }

}
