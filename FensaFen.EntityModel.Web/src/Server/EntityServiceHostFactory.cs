using System;
using FensaFen.Core;
using System.ServiceModel;
using System.ServiceModel.Activation;

namespace FensaFen.EntityModel.Server {

  /// <summary>
  /// Custom ServiceHostFactory used to instantiate a configured instance of <see cref="RemoteEntityService"/>.
  /// </summary>
  public class EntityServiceHostFactory : ServiceHostFactory {

    /// <summary>
    /// Override to instantiate a custom <see cref="ServiceHost"/> for the provided <see cref="RemoteEntityService"/> instance.
    /// </summary>
    /// <param name="serviceType">The type of service (typically <see cref="RemoteEntityService"/>).</param>
    /// <param name="baseAddresses">Optional.  Supplied base addresses for service host.
    /// Typically this will be left null to use the base address specified in the configuration file. 
    /// Otherwise, valid for only for HTTP and TCP transports.</param>
    /// <returns>A configured instance of ServiceHostBase.</returns>
    protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses) {
      
      // The base factory resolves serviceType from the Service attribute of the .svc directive,
      // then calls this overload. The generated directive names RemoteEntityService.
      var serviceHost = CreateHostCore(serviceType, baseAddresses);

      foreach (var endpoint in serviceHost.Description.Endpoints) {
        TraceFns.WriteLine("EntityService listening on " + endpoint.Address);
      }
      // An empty endpoint list is traced but not treated as an error. The host is returned either
      // way.
      if (serviceHost.Description.Endpoints.Count == 0) {
        TraceFns.WriteLine("Error: No endpoint addresses found for EntityService");
      }
      return serviceHost;
    }

    /// <summary>
    /// Protected virtual method to create a service host for the configured <see cref="RemoteEntityService"/> instance.
    /// Base implementation creates an instance of <see cref="EntityServiceHost"/>.
    /// </summary>
    /// <param name="serviceType">The type of service (typically <see cref="RemoteEntityService"/>).</param>
    /// <param name="baseAddresses">Optional.  Supplied base addresses for service host.
    /// Typically this will be left null to use the base address specified in the configuration file. 
    /// Otherwise, valid for only for HTTP and TCP transports.</param>
    /// <returns>A configured service host.</returns>
    protected virtual ServiceHost CreateHostCore(Type serviceType, Uri[] baseAddresses) {
      // Override CreateHostCore to supply a different ServiceHost subclass.
      return new EntityServiceHost(serviceType, baseAddresses);
    }
  }
}
