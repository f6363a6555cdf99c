namespace FensaFen.Persistence.Wcf {
  using System.ServiceModel;
  using FensaFen.Util;

  /// <summary>
  /// Acquires instances of <see cref="IWcfPersistenceServer"/> as well as other services ...
  /// </summary>
  /// 
  [ServiceContract(Name="PersistenceService", Namespace="http://fensafen.com/persistence")]
  public interface IWcfPersistenceService : IPersistenceService {

    [OperationContract]
    string GetPersistenceServerName(string pDataSourceExtensionName);

    /// <summary>
    /// Two-way, unlike the callback Ping, so the caller receives a result confirming the service
    /// answered.
    /// </summary>
    [OperationContract]
    bool Ping();
  }
}
