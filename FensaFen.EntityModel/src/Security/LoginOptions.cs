using FensaFen.Core;
using FensaFen.Core.Composition;
using System;
using System.Security.Principal;

namespace FensaFen.EntityModel.Security {
  /// <summary>
  /// Additional options to control exactly how a login is processed with respect to the associated 
  /// <c>ObjectServer</c>. 
  /// </summary>
  /// <remarks>
  /// <para>
  /// One of the more powerful features of the Client-Server relationship is the ability to host multiple
  /// <c>EntityServices</c> simultaneously.  Each <c>EntityServices</c> is uniquely identified by the URL to 
  /// its specific service, such as http://localhost/DomainModelEntityServices/ReferenceEntityService.svc and 
  /// http://localhost/DomainModelEntityServices/DistributedEntityService.svc.
  /// The LoginOptions thus indicate which <c>ObjectServer</c> (EntityServerProxy) you wish to login to, whether
  /// you wish to login to a Reference or Distributed service,
  /// and where the URL address is configured: either in the App.config or programmatically.
  /// </para>
  /// </remarks>
  public class LoginOptions {

    /// <summary>
    /// Constructs an instance of a LoginOptions.
    /// </summary>
    public LoginOptions(
      String dataSourceExtension = null, 
      String compositionContextName = null, 
      EntityServiceOption entityServiceOption = EntityServiceOption.UseDefaultService,
      String serviceKey = null) {
        DataSourceExtension = dataSourceExtension;
        CompositionContextName = compositionContextName;
        // UseDefaultService takes the distributed or reference choice from the client
        // configuration at construction time; later configuration changes do not affect an
        // existing instance.
        if (entityServiceOption == EntityServiceOption.UseDefaultService) {
          UsesDistributedEntityService = FensaFenConfig.Instance.ObjectServer.ClientSettings.IsDistributed;
        } else {
          // Any explicit option other than UseDistributedService selects the reference service.
          UsesDistributedEntityService = entityServiceOption == EntityServiceOption.UseDistributedService;
        }
        ServiceKey = serviceKey;
    }
    /// <summary>
    /// Optional data source extension which is combined with the data source 'Data Service Name'
    /// to retrieve the service address URL from the App.config.
    /// </summary>
    public String DataSourceExtension { get; set; }
    /// <summary>
    /// Optional name of the EntityManagerProviders assembly that should be chosen by FensaFen's
    /// Composition engine.
    /// </summary>
    public String CompositionContextName { get; set; }
    /// <summary>
    /// Whether to use the Distributed or Reference <c>EntityService</c>.
    /// </summary>
    public Boolean UsesDistributedEntityService { get; set; }
    /// <summary>
    /// The ServiceKey used to locate an EntityServerProxy. 
    /// This key is based on information available for the EntityServiceProxy.
    /// </summary>
    public string ServiceKey { get; set; }

  }
}
