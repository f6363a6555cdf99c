using System;
using FensaFen.Core;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Linq;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// Duplex variant whose factories carry an InstanceContext around the callback object so the
  /// server can push calls back to the client.
  /// </summary>
  internal class DuplexProxy<TContract, TCallBackContract> : WcfProxy<TContract> where TContract : class
  {
    TCallBackContract _callback;

    /// <summary>
    /// Creation is delayed in the base call so _callback is assigned before CreateProxy builds the
    /// InstanceContext.
    /// </summary>
    public DuplexProxy(String serviceName, String serviceKey, TCallBackContract callback)
      : base(serviceName, serviceKey, true)
    {
      _callback = callback;

      CreateProxy();
    }

    /// <summary>
    /// For a hosted name such as ".../EntityServer_9009/service.svc" the moniker becomes
    /// "service.svc_9009", giving each port its own config key.
    /// </summary>
    protected override String GetServiceMoniker()
    {
      // split the name by the / character to see if there are any parts
      var splitName = ServiceName.Split('/');
      var serviceName = splitName.Last();

      // check to see if the name contains the hosted convention ie .../service/EntityServer_PORT/service.svc where PORT is the port for IIS or development server
      if (RemoteServiceFns.IsHosted(ServiceName))
      {
        // hosted service will have a callback service factory on a separate port                 
        var first = splitName.FirstOrDefault(p => p.IndexOf("EntityServer_", StringComparison.OrdinalIgnoreCase) >= 0);
        
        // A hosted name with no "EntityServer_" segment falls back to the last path segment.
        if(String.IsNullOrEmpty(first)){
          return serviceName;
        }
       
        first = first.Replace(".svc", String.Empty);

        // Everything after the first underscore is taken, so "EntityServer_9009" yields "9009".
        var port = first.Substring(first.IndexOf('_') + 1);
        
        return String.Format("{0}_{1}", serviceName, port);
      }
      else
      {
        return serviceName;
      }
    }

    protected override bool TryConfig()
    {
      // try to automate configuration
      var configKey = GetConfigKey();

      return ServiceModelFns.IsEndpointDefinedInConfig(configKey);
    }

    protected override string GetServiceAddress()
    {
      return ServiceName;
    }

    protected override Binding GetBinding(string scheme)
    {
      return RemoteServiceFns.GetDefaultPushBinding(scheme, false);
    }

    protected override ChannelFactory<TContract> CreateChannelFactory(string configName)
    {
      var site = new InstanceContext(_callback); 

      return new DuplexChannelFactory<TContract>(site, configName);
    }

    protected override ChannelFactory<TContract> CreateChannelFactory(Binding binding, EndpointAddress address)
    {
      var site = new InstanceContext(_callback);

      return new DuplexChannelFactory<TContract>(site, binding, address);
    }

    protected override void ConfigureFactory(ChannelFactory<TContract> factory)
    {
      RemoteServiceFns.AddSerializationBehavior(factory.Endpoint.Contract);
    }
  }
}
