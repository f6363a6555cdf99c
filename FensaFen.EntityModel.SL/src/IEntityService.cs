/*
 * Describes an entity service that maps a data source extension and a composition context to a
 * server name, and answers pings. It comes in a synchronous form and in a WCF Begin/End
 * asynchronous form.
 */
using System;
using System.ServiceModel;

namespace FensaFen.EntityModel {
  /// <summary>
  /// This internal extension also returns an entity server contract for a given server name.
  /// </summary>
  internal interface IEntityService : IEntityServiceContract {
    IEntityServerContract GetEntityServer(String serverName);
  }

  public interface IEntityServiceContract {
    ServiceNameInfo GetEntityServerName(String dataSourceExtension, String compositionContextName);
    Boolean Ping();
  }

  
  [ServiceContract(Name = "EntityService", Namespace = "http://vendor.example/EntityModel")]
  public interface IEntityServiceContractAsync {
    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(EntityServerFault))]
    IAsyncResult BeginGetEntityServerName(String dataSourceExtension, String compositionContextName, AsyncCallback callback, Object asyncState);
    ServiceNameInfo EndGetEntityServerName(IAsyncResult result);

    [OperationContract(AsyncPattern = true)]
    [FaultContract(typeof(EntityServerFault))]
    IAsyncResult BeginPing(AsyncCallback callback, Object asyncState);
    Boolean EndPing(IAsyncResult result);
  }

}
