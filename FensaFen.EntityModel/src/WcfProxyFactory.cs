/*
 * Builds WCF client proxies for a named service. GetProxy constructs a DefaultClientProxy, reports
 * its endpoint address through the out parameter and returns its proxy. DefaultClientProxy fills
 * in the WcfProxy base hooks: whether an endpoint is configured, the service address, the default
 * standard binding for a scheme, and the serialization behavior added to the contract.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Creates client proxies for remote services.
  /// </summary>
  internal static class WcfProxyFactory {

    public static TContract GetProxy<TContract>(string serviceName, string serviceKey, out string address) where TContract : class {
      var clientProxy = new DefaultClientProxy<TContract>(serviceName, serviceKey);
      address = clientProxy.EndpointAddress;
      return clientProxy.Proxy;
    }
  }

  /// <summary>
  /// Client proxy using either a configured endpoint or the default standard binding.
  /// </summary>
  internal class DefaultClientProxy<TContract> : WcfProxy<TContract> where TContract : class {

    public DefaultClientProxy(string serviceName, string serviceKey)
      : base(serviceName, serviceKey, false) {
    }

    protected override bool TryConfig() {
      var configKey = GetConfigKey();
      return ServiceModelFns.IsEndpointDefinedInConfig(configKey);
    }

    protected override string GetServiceAddress() {
      var serviceName = ServiceName;
      var configuredServiceName = FensaFenConfig.Instance.ObjectServer.GetServiceKey(ServiceKey, true).ServiceName;
      // Appends .svc only when the configured service name is hosted but ServiceName itself is
      // not, so a name already treated as hosted is left unchanged.
      if (RemoteServiceFns.IsHosted(configuredServiceName) && !RemoteServiceFns.IsHosted(ServiceName)) {
        serviceName += ".svc";
      }
      return RemoteServiceFns.GetServiceAddress(serviceName, false, ServiceKey);
    }

    protected override Binding GetBinding(string scheme) {
      return RemoteServiceFns.GetDefaultStandardBinding(scheme);
    }

    protected override void ConfigureFactory(ChannelFactory<TContract> factory) {
      RemoteServiceFns.AddSerializationBehavior(factory.Endpoint.Contract);
    }
  }
}
