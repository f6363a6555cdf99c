using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Primitives;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Represents the EntityService application instance, an extensibility point for the startup and
  /// shutdown of the EntityService.
  /// </summary>
  /// <description>
  /// This class can be derived to customize the initialization and shutdown of the EntityService.
  /// </description>
  [DefaultExport(typeof(EntityServiceApplication))]
  public class EntityServiceApplication {

    #region Instance

    private static object __lockObject = new object();
    private static EntityServiceApplication __instance;

    /// <summary>
    /// Get the currently executing instance for the client application.
    /// </summary>
    public static EntityServiceApplication Instance {
      get {
        if (__instance == null)
        {
          lock (__lockObject)
          {
            // The instance comes from MEF composition, so a properly exported derived class can
            // take this class's place. Once set, it is cached for all later calls.
            __instance = CompositionHost.Instance.GetExportedInstance<EntityServiceApplication>(true,
              ImportCardinality.ZeroOrOne, CreationPolicy.Any, (CompositionContext) null);
          }
        }
        return __instance;
      }
    }

    #endregion
    #region OnServiceStartup and OnServiceShutdow
    /// <summary>
    /// This method will be called at the preamble of the first EntityService's initialization.
    /// </summary>
    public virtual void OnServiceStartup(object sender, ServiceStartupEventArgs e)
    {
      // The base implementation only traces, so overrides need not call it.
      TraceFns.WriteLine("EntityService created");
    }


    /// <summary>
    /// Called when the EntityService is about to shutdown.
    /// </summary>
    public virtual void OnServiceShutdown(object sender, EventArgs e)
    {
      // The base implementation only traces, so overrides need not call it.
      TraceFns.WriteLine("EntityService shutdown");
    }
    #endregion
  }
}
