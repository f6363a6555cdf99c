using System;

using System.ServiceModel;
using System.ServiceModel.Activation;

namespace FensaFen.EntityModel.Server {
  /// <summary>
  /// Used to find out direction EntityServer should come from. Always
  /// route though the configured remote service.  This allows for
  /// hosted or redirected services.
  /// </summary>
  [ServiceContract(Namespace = "http://fensafen.com/EntityModel", Name = "EntityService")]
  public interface IEntityServiceContract {
    /// <summary>
    /// Returns the wcfServerName of the service that has the correct EntityServer.
    /// From here the client will use this info to connect to the right service.
    /// Depends on the dataSourceExtension.
    /// </summary>
  /// <returns></returns>
    [OperationContract,
    FaultContract(typeof(EntityServerFault))]
    ServiceNameInfo GetEntityServerName(String dataSourceExtension, String compositionContextName);


    /// <summary>
    /// This method is used as a ping health check for the service.  If this method throws an error then the 
    /// endpoint is considered unresponsive or dead.
    /// </summary>
    /// <returns></returns>
    [OperationContract,
    FaultContract(typeof(EntityServerFault))]
    Boolean Ping();
  }

}
