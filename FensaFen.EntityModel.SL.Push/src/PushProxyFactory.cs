/*
 * Builds duplex WCF proxies for the notification service. GetProxy resolves the service name from
 * the server URI and constructs a DuplexProxy, which stores the callback and then calls
 * CreateProxy. The DuplexProxy overrides supply the service address, the push binding for a
 * scheme, a service moniker, and channel factories that wrap the callback in an InstanceContext.
 */
using System;
using System.Linq;
using System.ServiceModel;

namespace FensaFen.EntityModel {
  internal static class PushProxyFactory {

    public static TContract GetProxy<TContract, TCallbackContract>(string entityServerUri, TCallbackContract callback)
        where TContract : class{
        string serviceName = RemoteServiceFns.GetNotificationServiceName(entityServerUri);
      var channelFactory = new DuplexProxy<TContract, TCallbackContract>(
            serviceName, callback);
      return channelFactory.Proxy;
    }
  }

  internal class DuplexProxy<TContract, TCallBackContract> : WcfProxy<TContract> where TContract : class {
    TCallBackContract _callback;

    public DuplexProxy(string serviceName, TCallBackContract callback) : base(serviceName, true) {
      // Assigned before CreateProxy, because both CreateChannelFactory overrides wrap _callback in
      // an InstanceContext.
      _callback = callback;
      CreateProxy();
    }

    protected override bool TryConfig() {
      return FensaFen.Core.XapFns.IsClientConfigPresent;
    }
    
    public override bool SupportSyncOpen {
      get { return false; }
    }
    
    protected override string GetServiceAddress() {
      return ServiceName;
    }
    
    protected override System.ServiceModel.Channels.Binding GetBinding(string scheme) {
      return PushFns.GetDefaultSilverlightPushBinding(scheme);
    }

    protected override string GetServiceMoniker() {
      // Takes the last path segment as the name; when IsHosted is true and a segment contains
      // EntityServer_, the text after that segment's first underscore, minus .svc, is appended.
      // For example, a name whose segments end in EntityServer_Sales.svc/Notify gives
      // Notify_Sales, and without such a segment it gives just Notify.
      var serviceBits = ServiceName.Split('/');
      var serviceName = serviceBits.Last();
      if (RemoteServiceFns.IsHosted(ServiceName)) {
        var baseUri = serviceBits.FirstOrDefault(p => p.IndexOf("EntityServer_", StringComparison.OrdinalIgnoreCase) >= 0);   //e.g., EntityServer_DevForce_FamilyModel.svc
        if (String.IsNullOrEmpty(baseUri))
          return serviceName;
        else {
          baseUri = baseUri.Replace(".svc", String.Empty);
          return String.Format("{0}_{1}", serviceName, baseUri.Substring(baseUri.IndexOf('_') + 1));
        }
      }
      else return serviceName;
    }

    protected override System.ServiceModel.ChannelFactory<TContract> CreateChannelFactory(string configName) {
      // A new InstanceContext over the callback is what lets server-initiated calls on the duplex
      // channel reach it.
      var context = new InstanceContext(_callback);
      return new DuplexChannelFactory<TContract>(context, 
      configName);
    }

    protected override System.ServiceModel.ChannelFactory<TContract> CreateChannelFactory(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress address) {
      var context = new InstanceContext(_callback);
      return new DuplexChannelFactory<TContract>(context, binding, address);
    }

    /// <summary>
    /// Left empty, so the factory is used exactly as created.
    /// </summary>
    protected override void ConfigureFactory(System.ServiceModel.ChannelFactory<TContract> factory) {

    }
  }
}
