using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using FensaFen.Core;

namespace FensaFen.EntityModel.Server
{
  /// <summary>
  /// Factory class to simplify hosting of an EntityServer.
  /// </summary>
  public class EntityServerHostFactory : ServiceHostFactory
  {
    ///<inheritdoc />
    override public ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
    {
      // constructor string contains: 
      // - assembly name for the IEntityManagerProvider implementation
      // - type name for the IEntityManagerProvider implementation
      // - parameter(s) passed to the EntityServer constructor
      var tokens = constructorString.Split(',');
      // The first token is skipped. Tokens 1 and 2 give the provider assembly and type names, and
      // each stays empty when absent.
      var providerAssemblyName = String.Empty;
      var providerTypeName = String.Empty;
      if (tokens.Length > 1)
      {
        providerAssemblyName = tokens[1].Trim();
        if (tokens.Length > 2)
        {
          providerTypeName = tokens[2].Trim();
        }
      }

      // Computed outside the try so the catch block can name the service in its trace line.
      var serviceName = RemoteServiceFns.GetEntityServerServiceName(providerAssemblyName, providerTypeName);
      try
      {
        var service = new EntityServer(providerAssemblyName, providerTypeName);
        var serviceHost = CreateHostCore(service, baseAddresses);
        foreach (var ep in serviceHost.Description.Endpoints)
        {
          TraceFns.WriteLine(serviceName + " listening on " + ep.Address.ToString());
        }
        // Having no endpoints is only traced; the host is still returned.
        if (serviceHost.Description.Endpoints.Count == 0)
        {
          TraceFns.WriteLine("Error: No endpoint addresses found for " + serviceName);
        }
        return serviceHost;
      }
      catch (Exception ex)
      {
        TraceFns.WriteLine("Error hosting " + serviceName + " : " + ex.ToString());
        // Rethrows with the original stack once the failure has been traced.
        throw;
      }
    }

    /// <summary>
    ///Creates a new <see cref="EntityServerHost"/>.
    /// </summary>
    /// <param name="instance">An instance of an <see cref="EntityServer"/>.</param>
    /// <param name="baseAddresses">The base address for the new <see cref="EntityServerHost"/>.</param>
    /// <returns>An instance of an <see cref="EntityServerHost"/>.</returns>
    protected virtual ServiceHost CreateHostCore(Object instance, Uri[] baseAddresses)
    {
      // Override CreateHostCore to host the server in a different ServiceHost type.
      return new EntityServerHost(instance, baseAddresses);
    }
  }
}
