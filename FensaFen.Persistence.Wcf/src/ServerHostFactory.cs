using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using FensaFen.Util;

using SM=System.ServiceModel;
using DC=System.Runtime.Serialization;

namespace FensaFen.Persistence.Wcf {
  public class ServerHostFactory : SM.Activation.ServiceHostFactory {
    public override SM.ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses) {

      // Only the second comma-separated field is used, trimmed, as the extension; without a comma
      // it stays empty.
      string[] args = constructorString.Split(',');
      string extension = string.Empty;
      if (args.Length > 1) {
        extension = args[1].Trim();
      }

      // Create the host according to the constructor parameter
      ServiceHost host = new ServiceHost(new WcfPersistenceServer(extension), baseAddresses);

      // Passing an instance makes WCF serve every call with this one server object.
      foreach (ServiceEndpoint point in host.Description.Endpoints) {
        TraceFns.WriteLine("PersistenceServer listening on " + point.Address.ToString());
      }

      return host;
    }
  }
}
