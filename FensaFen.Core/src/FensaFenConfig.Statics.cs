using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml.Serialization;
using FensaFen.Core.Composition;

namespace FensaFen.Core {

  /// <summary>
  /// The members of the older (Silverlight) FensaFenConfig that callers still use, answered for
  /// the desktop, and the notification service settings.
  /// </summary>
  public partial class FensaFenConfig {

    /// <summary>
    /// Always false: this is the desktop build.
    /// </summary>
    public static bool IsSilverlight {
      get { return false; }
    }

    /// <summary>
    /// Whether code runs inside a designer (see <see cref="AppEnv.Current"/>).
    /// </summary>
    public static bool DesignTimeExecution {
      get { return AppEnv.Current.DesignTimeExecution; }
      set { AppEnv.Current.DesignTimeExecution = value; }
    }

    /// <summary>
    /// Whether the application is a web application (its configuration file is a web.config).
    /// </summary>
    public static bool IsWebApplication {
      get { return AppEnv.Current.IsWebApplication; }
    }

    /// <summary>
    /// Gets or sets the notification service settings.
    /// </summary>
    [XmlElement("notificationService"),
    Description("Notification Service information")]
    public Configuration.NotificationServiceElement NotificationService {
      get { if (_notificationService == null) _notificationService = new Configuration.NotificationServiceElement(); return _notificationService; }
      set { _notificationService = value; }
    }

    /// <summary>
    /// Determines whether the <see cref="FensaFenConfig.NotificationService"/> property will be serialized by the XmlSerializer.
    /// </summary>
    public bool ShouldSerializeNotificationService() {
      return !(_notificationService == null || _notificationService.IsNullInstance);
    }

    /// <summary>
    /// The full names of the assemblies the <see cref="CompositionHost"/> probes.
    /// </summary>
    internal ReadOnlyCollection<string> GetAllProbeAssemblyNames() {
      return CompositionHost.Instance.ProbeAssemblyNames;
    }

    private Configuration.NotificationServiceElement _notificationService;
  }
}
