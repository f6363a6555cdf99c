using System.ComponentModel.Composition;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel.Security {
  public class LoginOptions {

    /// <param name="compositionContextName"> Only used if you use the default CompositionContext.
    /// If you need to use a different CompositionContext you will need to load 
    /// it into the CompositionHost yourself.
    /// </param>
    public LoginOptions(string dataSourceExtension = null, string compositionContextName = null,
      EntityServiceOption entityServiceOption = EntityServiceOption.UseDefaultService, string serviceKey = null) { 
      DataSourceExtension = dataSourceExtension;
      CompositionContextName = compositionContextName;
      // The default option defers to the configured client setting; any other option sets the flag
      // directly.
      if (entityServiceOption == EntityServiceOption.UseDefaultService) {
        UsesDistributedEntityService = FensaFenConfig.Instance.ObjectServer.ClientSettings.IsDistributed;
      } else {
        UsesDistributedEntityService = entityServiceOption == EntityServiceOption.UseDistributedService;
      }
      ServiceKey = serviceKey;
    }

    /// <summary>
    /// Null values are passed on as they are to EntityServerProxy.GetInstance, which chooses the
    /// server.
    /// </summary>
    public string DataSourceExtension { get; set; }

    public string CompositionContextName { get; set; }

    public bool UsesDistributedEntityService { get; set; }

    public string ServiceKey { get; set; }

  }
}
