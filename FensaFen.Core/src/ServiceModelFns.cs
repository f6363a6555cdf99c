using System;
using System.Configuration;
using System.Linq;
using System.ServiceModel.Configuration;

namespace FensaFen.Core {
  /// <summary>
  /// Reads the &lt;system.serviceModel&gt; settings of the program's configuration file.
  /// </summary>
  public static class ServiceModelFns {

    /// <summary>
    /// The &lt;system.serviceModel&gt;&lt;services&gt; section, or null if the configuration has none.
    /// </summary>
    public static ServicesSection GetServicesSection() {
      return ConfigurationManager.GetSection("system.serviceModel/services") as ServicesSection;
    }

    /// <summary>
    /// Whether a &lt;service&gt; of this name is configured.
    /// </summary>
    public static bool IsServiceDefinedInConfig(string serviceName) {
      var section = GetServicesSection();
      if (section == null || string.IsNullOrEmpty(serviceName)) return false;
      return section.Services.Cast<ServiceElement>().Any(s => s.Name == serviceName);
    }

    /// <summary>
    /// Whether a client &lt;endpoint&gt; of this name is configured.
    /// </summary>
    public static bool IsEndpointDefinedInConfig(string endpointName) {
      var section = ConfigurationManager.GetSection("system.serviceModel/client") as ClientSection;
      if (section == null || string.IsNullOrEmpty(endpointName)) return false;
      return section.Endpoints.Cast<ChannelEndpointElement>().Any(e => e.Name == endpointName);
    }
  }
}
