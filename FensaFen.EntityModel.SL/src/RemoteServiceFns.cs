using System;
using System.Linq;
using FensaFen.Core;
using FensaFen.Core.Configuration;
using System.ServiceModel.Channels;
using System.ServiceModel;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Utility class for working with the EntityServer's services.
  /// </summary>
  public static class RemoteServiceFns {

    #region Main Public  Members
    /// <summary>
    /// Returns the name of the EntityServer service for the given dataSource extension.
    /// </summary>
    /// <param name="dataSourceExtension">Name for extending the selection of an EntityServer endpoint on a per-DataService basis.</param>
    internal static string GetEntityServerServiceName(
      string dataSourceExtension, 
      string compositionContextName) {

      string serviceName;
      string dsExt = String.IsNullOrEmpty(dataSourceExtension) ? String.Empty :
        DSExtension_Delimiter + dataSourceExtension.Trim();
      // The default composition context adds nothing, so it yields the same name as an empty one.
      string ccPart = String.IsNullOrEmpty(compositionContextName) || compositionContextName == CompositionContext.Default.Name ? String.Empty :
        CCName_Delimiter + compositionContextName.Trim();

      // For extension "Sales" and context "Test" this gives "EntityServer_Sales+Test"; with
      // neither it is just "EntityServer".
      serviceName = String.Format("EntityServer{0}{1}", dsExt, ccPart);
      return serviceName;
    }

    /// <summary>
    /// Returns the address of the specified Data Server service.
    /// </summary>
    /// <param name="serviceName">Name of the service.</param>
    /// <returns>Address of the Data Server service.</returns>
    /// <remarks>
    /// The returned address will be a full Uri with server name and port.
    /// </remarks>
    internal static string GetServiceAddress(
      string serviceName,
      bool isSLEndpoint) {

      // A leading slash is dropped because the format below already places one after the base URL.
      if (serviceName.StartsWith("/")) { serviceName = serviceName.Substring(1); }
      // The Silverlight suffix is appended at most once, matched case-insensitively, so "Svc/SL"
      // stays unchanged.
      if (isSLEndpoint && !serviceName.EndsWith(SilverlightAddress, StringComparison.OrdinalIgnoreCase)) {
        serviceName += SilverlightAddress;
      }

      var serv = FensaFenConfig.Instance.ObjectServer;
      if (serv.ServerPort != 0) {
        return String.Format("{0}:{1}/{2}", serv.RemoteBaseUrl, serv.ServerPort, serviceName);
      } else {
        return String.Format("{0}/{1}", serv.RemoteBaseUrl, serviceName);
      }
    }

    /// <summary>
    /// Returns the default silverlight binding for the specified scheme.
    /// </summary>
    /// <param name="scheme">Either "http", "https", or "net.tcp"</param>
    public static Binding GetDefaultSilverlightBinding(string scheme) {
      BindingElementCollection bindingElements = new BindingElementCollection();
      TransportBindingElement transportElement;

      // Scheme names are compared case-sensitively, so "HTTP" falls through to the unknown-scheme
      // exception.
      if (scheme == "http") {
        transportElement = new HttpTransportBindingElement();
      } else if (scheme == "https") {
        transportElement = new HttpsTransportBindingElement();
      } else if (scheme == "net.tcp") {
        throw new NotSupportedException("net.tcp is only supported for Silverlight when using the serviceModel section of a .config file (ServiceReferences.ClientConfig in Silverlight).");
      } else {
        throw new FensaFenException(String.Format("Unknown scheme '{0}' specified", scheme));
      }

      // Receive size is raised to Int32.MaxValue so large query results are not rejected by the
      // transport limit.
      transportElement.MaxReceivedMessageSize = Int32.MaxValue;
      bindingElements.Add(transportElement);

      BinaryMessageEncodingBindingElement binaryElement = new BinaryMessageEncodingBindingElement();
      // The encoder is inserted ahead of the transport because a custom binding needs the
      // transport element last.
      bindingElements.Insert(0, binaryElement);

      return new CustomBinding(bindingElements);
    }

    #endregion

    #region Constants
    internal const string HostedServiceExtension = ".svc";
    internal const string SilverlightAddress = "/sl";
    internal const char DSExtension_Delimiter = '_';
    internal const char CCName_Delimiter = '+';
    #endregion

    internal static string GetBaseAddress(string serviceMoniker) {
      var serv = FensaFenConfig.Instance.ObjectServer;
      var moniker = serviceMoniker;
      // Allow remote 'ServiceName' specs such as 'IISServer01/SomeService' 
      // if the servername isn't specified in the url.
      if (serv.ServiceName.IndexOf('/') >= 0) {
        // Only the part before the first slash is kept, e.g. "IISServer01/SomeService" makes
        // moniker "IISServer01/<moniker>".
        var serverName = serv.ServiceName.Split('/').First();
        moniker = String.Format("{0}/{1}", serverName, moniker);
      }
 
      if (serv.ServerPort != 0) {
        return String.Format("{0}:{1}/{2}", serv.RemoteBaseUrl, serv.ServerPort, moniker);
      } else {
        return String.Format("{0}/{1}", serv.RemoteBaseUrl, moniker);
      }
    }

    internal static bool IsHosted(string address) {
      // Greater than zero rather than nonnegative, so an address that begins with ".svc" is not
      // counted as hosted.
      return address.IndexOf(HostedServiceExtension, StringComparison.OrdinalIgnoreCase) > 0;
    }

    internal static string GetServiceMoniker(string path) {
      // moniker is the reference for the service that can be resolved to an address
      var moniker = path.Replace(HostedServiceExtension, String.Empty);
      // The "/sl" suffix is stripped only when the path has a slash, and only the last segment is
      // returned.
      if (moniker.IndexOf('/') < 0) return moniker;
      // handles case of "IISServer01/SomeService/sl" where moniker should be "SomeService"
      moniker = moniker.Replace(SilverlightAddress, String.Empty);
      return moniker.Split('/').Last();
 
    }

    internal static string GetNotificationServiceName(string entityServerUri) {
      return entityServerUri + "-NotificationService";
    }
  }
}
