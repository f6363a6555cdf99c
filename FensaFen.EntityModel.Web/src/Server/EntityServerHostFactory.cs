using System;
using FensaFen.Core;
using System.ServiceModel;
using System.ServiceModel.Activation;

namespace FensaFen.EntityModel.Server {

  /// <summary>
  /// Custom ServiceHostFactory used to instantiate a configured instance of EntityServer.
  /// </summary>
  public class EntityServerHostFactory : ServiceHostFactory {

    /// <summary>
    /// Override to instantiate a custom <see cref="ServiceHost"/> for the provided <see cref="EntityServer"/> instance.
    /// </summary>
    /// <param name="constructorString">Constructor arguments specified in the .svc attribute of the .svc mapping in the configuration file.
    /// Format: "assemblyIdentifier, moniker, variant" e.g: "TempHire.EntityModel, Hire, Test".</param>
    /// <param name="baseAddresses">Optional.  Supplied base addresses for service host.
    /// Typically this will be left null to use the base address specified in the configuration file. 
    /// Otherwise, valid for only for HTTP and TCP transports.</param>
    /// <returns>A configured instance of ServiceHostBase.</returns>
    public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses) {

      // Constructor string contains assembly identifier, moniker and variant. 
      var constructor = constructorString.Split(',');
      // Moniker and variant stay empty when absent, and the first segment (assembly identifier) is
      // not used. "TempHire.EntityModel, Hire, Test" gives "Hire" and "Test". "X, Hire" gives
      // "Hire" and an empty variant. Segments past the third are ignored.
      var moniker = String.Empty;
      var variant = String.Empty;
      if (constructor.Length > 1) {
        moniker = constructor[1].Trim();
        if (constructor.Length > 2) {
          variant = constructor[2].Trim();
        }
      }
      // Computed before the try block so the catch can name the service in its trace.
      var serviceName = RemoteServiceFns.GetEntityServerServiceName(moniker, variant);

      EntityServer serverInstance;
      ServiceHost serviceHost;
      try {
        serverInstance = new EntityServer(moniker, variant);
        serviceHost = CreateHostCore(serverInstance, baseAddresses);

        foreach (var endpoint in serviceHost.Description.Endpoints) {
          TraceFns.WriteLine(serviceName + " listening on " + endpoint.Address);
        }
        // Zero endpoints is only traced. The host is still returned to WCF.
        if (serviceHost.Description.Endpoints.Count == 0) {
          TraceFns.WriteLine("Error: No endpoint addresses found for " + serviceName);
        }

        return serviceHost;
      }
      catch (Exception e) {
        // The full exception is traced and then rethrown unchanged, so activation still fails with
        // the original error.
        TraceFns.WriteLine("Error hosting " + serviceName + " : " + e);
        throw;
      }
    }

    /// <summary>
    /// Protected virtual method to create a service host for the configured <see cref="EntityServer"/> instance.
    /// Base implementation creates an instance of <see cref="EntityServerHost"/>.
    /// </summary>
    /// <param name="instance">An instance of <see cref="EntityServer"/>.</param>
    /// <param name="baseAddresses">Optional.  Supplied base addresses for service host.
    /// Typically this will be left null to use the base address specified in the configuration file. 
    /// Otherwise, valid for only for HTTP and TCP transports.</param>
    /// <returns>A configured service host.</returns>
    protected virtual ServiceHost CreateHostCore(object instance, Uri[] baseAddresses) {
      return new EntityServerHost(instance, baseAddresses);
    }
  }
}
