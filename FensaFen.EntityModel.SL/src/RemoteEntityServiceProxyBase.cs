/*
 * Declares the entity service operations that the entity server proxies rely on, and exposes one
 * lazily created instance through Instance.
 */
using System;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel;
using System.ServiceModel.Description;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  internal abstract class RemoteEntityServiceProxyBase : IEntityServiceContract {

    #region Public methods

    public abstract void Initialize();

    public abstract void Reconnect();

    public abstract ServiceNameInfo GetEntityServerName(string dataSourceExtension, string compositionContextName);

    public abstract bool Ping();

    #endregion // Public methods

    #region Private/protected fields
    protected const String __serviceName = "EntityService";

    #endregion

    #region Public properties

    public String ServiceUri { get; protected set; }

    public String BrowsableServiceUri {
      get {
        if (this.ServiceUri == null) { this.ServiceUri = __serviceName; }
        // Example: ServiceUri "host/EntityService/sl" becomes "host/EntityService"; every "/sl"
        // occurrence is removed, not only a trailing one. When no URI is set yet, the default
        // service name is stored and used.
        return String.Concat(this.ServiceUri.Replace("/sl", ""));
      }
    }

    private static RemoteEntityServiceProxy __instance;
    internal static RemoteEntityServiceProxy Instance {
      get {
        // Created on first access without any locking.
        if (__instance == null) { __instance = new RemoteEntityServiceProxy(); }
        return __instance;
      }
    }
    #endregion // Public properties
  
    public abstract void CheckEntityServiceConnection(Exception exception);

  }
}
