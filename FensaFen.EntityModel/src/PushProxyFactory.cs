/*
 * Creates a duplex service proxy whose service name is derived from the entity server address,
 * with the given callback receiving the pushed calls.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  internal static class PushProxyFactory {

    public static TContract GetProxy<TContract, TCallbackContract>(string entityServerUri, string serviceKey, 
      TCallbackContract callback) where TContract : class {

      // Mirror same construction logic as EntityServerHttpEndpoint.
      string serviceName = RemoteServiceFns.GetNotificationServiceName(entityServerUri);
      var factory = new DuplexProxy<TContract, TCallbackContract>(serviceName, serviceKey, callback);
      // Only the proxy is returned; the DuplexProxy wrapper is not kept.
      return factory.Proxy;

    }

  }

}
