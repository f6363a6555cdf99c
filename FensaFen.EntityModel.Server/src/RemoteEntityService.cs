using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Linq.Expressions;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;

using FensaFen.Core;
using FensaFen.Core.Reflection;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// Implementation of the WCF EntityService Contract.
  /// </summary>
  class RemoteEntityService : EntityService, IEntityServiceContract {
    #region ctor

    /// <summary>
    /// Each construction replaces the static instance, so ServiceInstance always returns the most
    /// recently constructed service.
    /// </summary>
    public RemoteEntityService() {
      FensaFenConfig.AssertNonDefaultVersion(false);
      __localInstance = this;
    }

    #endregion

    /// <summary>
    /// Shutdown all EntityServers.
    /// </summary>
    /// <param name="isDisposing"></param>
    protected override void Dispose(bool isDisposing) {
      // Base cleanup runs first; hosts are closed only on an explicit dispose, never from a
      // finalizer path.
      base.Dispose(isDisposing);
      if (isDisposing) {
        ShutdownEntityServers();
      }
    }

    /// <summary>
    /// Shuts down all EntityService instances.  Gracefully attempts to close each host and if not closed aborts.
    /// </summary>
    private void ShutdownEntityServers() {
      TraceFns.WriteLine("Shutting down Entity Servers");

      lock (__lock) {
        // A host that throws on Close is aborted instead, so one faulted host cannot stop the rest
        // from shutting down.
        foreach (var host in _entityServerHostMap.Values) {
          try {
            host.Close();
          } catch {
            host.Abort();
          }
        }
        // Cleared under the same lock that GetEntityServerName uses, so no caller can be handed a
        // host that is being torn down.
        _entityServerHostMap.Clear();
      }
    }

    /// <summary>
    /// This is called to ensure the service is up and running.
    /// </summary>
    /// <returns></returns>
    public override Boolean Ping() {
      return true;
    }

    /// <summary>
    /// Gets or creates an EntityServer using the specified dataSourceExtension
    /// </summary>
    /// <param name="dataSourceExtension"></param>
    /// <returns></returns>
    public override ServiceNameInfo GetEntityServerName(String dataSourceExtension, String compositionContextName) {
      // Appending an empty string turns a null extension into "", so null and "" resolve to the
      // same server.
      dataSourceExtension = dataSourceExtension + "";
      var serverKey = RemoteServiceFns.GetEntityServerServiceName(dataSourceExtension, compositionContextName);

      // If being hosted then return the hosted web name not the one derived from the wcf serviceType
      if (IsHosted()) {
        // return the web hosted service name.
        return new ServiceNameInfo { EntityServerName = GetHostedEntityServer(serverKey) };
      } else {
        // else we are running as a stand-alone wcf service.
        // Lots of threads can come in at same time expecting same entity server.
        // Lock so only 1 is spun up and then other threads find endpoint already exists.
        lock (__lock) {
          // See if alreayd in map
          ServiceHost host = null;
          var hostKey = GetServerKey(dataSourceExtension, compositionContextName);
          // A host that is in the map but no longer Opened falls through and a new one is started.
          if (_entityServerHostMap.TryGetValue(hostKey, out host) && host.State == CommunicationState.Opened) {
            // yes then return address
            return new ServiceNameInfo { EntityServerName = host.BaseAddresses.First().AbsolutePath };
          }

          // A stale non-opened host is dropped from the map so the new host can be stored.
          if (host != null) {
            host.Abort();
            _entityServerHostMap.Remove(hostKey);
          }

          // Not in map. Create a new EntityServer service.
          host = EntityServerController.Start(dataSourceExtension, compositionContextName, serverKey);
          // UpdateMap never overwrites an existing key; the stale entry was removed above, so the
          // new host is stored.
          UpdateMap(hostKey, host);

          return new ServiceNameInfo { EntityServerName = host.BaseAddresses.First().AbsolutePath };
        }
      }
    }

    /// <summary>
    /// Determines if the currently running WCF service has been hosted in a web application
    /// </summary>
    /// <returns></returns>
    private Boolean IsHosted() {
      // BasicHttp will hit the remote service, but when TCP/NetTcp is used the client directly connects to the EntityServer
      return OperationContext.Current.Channel.LocalAddress.Uri.AbsolutePath.ToLower().Contains(HostedServiceExtension);
    }

    /// <summary>
    /// Compared against a lower-cased path, so this must stay lower case.
    /// </summary>
    private const string HostedServiceExtension = ".svc";

    /// <summary>
    /// Gets address of service when being hosted. (IIS)
    /// </summary>
    /// <returns></returns>
    private String GetHostedEntityServer(String pServiceName) {
      // hosted services are stored in the root with a .svc extension
      // if there are more than 1 .svc in the path then this will fail.  Currently NEver happens.
      var file = pServiceName + HostedServiceExtension;

      var uri = OperationContext.Current.Channel.LocalAddress.Uri;
      String[] segments = uri.Segments;
      // Assumes the request path holds a .svc segment; IsHosted is what guarantees that before
      // this runs.
      var i = Array.FindIndex(segments, s => s.ToLower().Contains(HostedServiceExtension));
      // The replaced segment keeps its trailing slash, e.g. "EntityService.svc/" becomes
      // "<serverKey>.svc/".
      var hasSlash = segments[i].EndsWith("/");
      segments[i] = String.Format("{0}{1}", file, (hasSlash ? "/" : String.Empty));
      // Encoded spaces are restored so the path matches the hosting environment's virtual path.
      var path = string.Join("", segments).Replace("%20", " ");
      try {
        // Create the hosted service reference based on this information
        EnsureServiceAvailable(path);
      } catch (Exception e) {
        // Throwing this exception from here causes the Client to receive the correct exception message (see the web service event log for full error)
        // that indicates that the service couldn't be started because probably it didn't exist
        throw new EntityServerException(String.Format("Unable to start {0} service: {1}", file, e.Message), e, PersistenceOperation.Other, PersistenceFailure.FileNotFound);
      }
      return path;
    }

    /// <summary>
    /// Holds reference to class that is backed by this interface.
    /// This is the same reference as the EntityServer class.  Having diff names
    /// to keep the 2 cases seperate.
    /// </summary>
    internal static RemoteEntityService ServiceInstance {
      get { return (RemoteEntityService)__localInstance; }
    }

    #region PInvoke/String Block

    // Using reflection to acces internal method EnsureServiceAvailable on System.ServiceModel.ServiceHostingEnvironment
    // Create a dynamic method and call that instead of using reflection... much less overhead
    Action<Object[]> _callEnsureServiceAvailable;

    private void EnsureServiceAvailable(String path) {
      // The delegate is built once per instance and reused; concurrent first calls may each build
      // it, which only repeats the work.
      if (_callEnsureServiceAvailable == null) {
        // Find System.ServiceModel.Activation assembly
        Assembly asm = ReflectionFns.GetAssembly("System.ServiceModel.Activation, " +
                       "Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");

        // Only this assembly is checked; a missing type or method surfaces later as a different
        // exception.
        if (asm == null) throw new FensaFenException("System.ServiceModel.Activation assembly not found.");
        // Get System.ServiceModel.ServiceHostingEnvironment
        // Note that its a sealed/static type so it can only have static methods
        Type type = asm.GetType("System.ServiceModel.ServiceHostingEnvironment");
        // Get EnsureServiceAvailable(String) method
        MethodInfo meth = TypeFns.FindMethod(type, "EnsureServiceAvailable", BindingFlags.Public | BindingFlags.Static, new Type[] { typeof(String) });
        // Create a dynamic method from it
        _callEnsureServiceAvailable = MemberInfoFns.BuildStaticVoidMethodCall(meth);
      }

      _callEnsureServiceAvailable(new Object[] { path });
    }
    #endregion

    #region EntityServer Map Helpers

    private void UpdateMap(string hostKey, ServiceHost host) {
      lock (__lock) {
        // First writer wins; a later host for the same key is neither stored nor closed here.
        if (!_entityServerHostMap.ContainsKey(hostKey))
          _entityServerHostMap.Add(hostKey, host);
        }
    }

    #endregion

    #region Fields

    Dictionary<String, ServiceHost> _entityServerHostMap = new Dictionary<String, ServiceHost>();

    #endregion
  }
}
