using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using FensaFen.Core;

namespace FensaFen.EntityModel.Server
{
  /// <summary>
  /// Factory class to simplify hosting of an EntityServer.
  /// </summary>
  public class EntityServiceHostFactory : ServiceHostFactory
  {
    ///<inheritdoc />
    override protected ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
    {
      // Virtual hook, so subclasses can supply their own ServiceHost.
      var host = CreateHostCore(serviceType, baseAddresses);
      foreach (var ep in host.Description.Endpoints)
      {
        TraceFns.WriteLine("EntityService listening on " + ep.Address.ToString());
      }
      // An empty endpoint list is traced as an error, but the host is still returned.
      if (host.Description.Endpoints.Count == 0)
      {
        TraceFns.WriteLine("Error: No endpoint addresses found for EntityService");
      }
      return host;
    }

    /// <summary>
    ///Creates a new <see cref="EntityServiceHost"/>.
    /// </summary>
    /// <param name="serviceType">The type of the <see cref="EntityService"/>.</param>
    /// <param name="baseAddresses">An array of base addresses.</param>
    /// <returns>An instance of an <see cref="EntityServiceHost"/>.</returns>
    protected virtual ServiceHost CreateHostCore(Type serviceType, Uri[] baseAddresses)
    {
      return new EntityServiceHost(serviceType, baseAddresses);
    }

  }
}
