using System;
using System.ServiceModel;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Contract for the entity service. 
  /// 
  /// The EntityService provides a method, GetEntityServerName, which can be used
  /// to obtain the name of an IEntityServerContract.
  /// </summary>
  /// <seealso cref="IEntityServerContract"/>
  [ServiceContract(Name = "EntityService", Namespace = "http://fensafen.com/EntityModel")]
  public interface IEntityServiceContract {

    /// <summary>
    /// Returns the name of an IEntityServerContract which can be used to fetch 
    /// or save entities, for a data source extension and composition context name.
    /// </summary>
    /// <returns> The name of a registered IEntityServerContract.</returns>
    [OperationContract]
    [FaultContract(typeof(EntityServerFault))]
    ServiceNameInfo GetEntityServerName(String dataSourceExtension, String compositionContextName);

    /// <summary>
    /// Returns true if the service is accessible.
    /// </summary>
    /// <returns> true if the service is accessible. </returns>
    [OperationContract]
    [FaultContract(typeof(EntityServerFault))]
    bool Ping();
  }
}
