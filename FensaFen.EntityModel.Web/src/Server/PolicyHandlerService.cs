using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using FensaFen.Core;

namespace FensaFen.EntityModel.Server {

  /// <summary>
  /// Contract for service that returns the Silverlight policy XML file.  This service allows a Silverlight client to 
  /// run over HTTP (rather the default HTTPS) when using the same port 80 / port 443 as the web site.
  /// </summary>
  [ServiceContract]
  public interface IHandlePolicy {

    ///<summary>
    /// The Silverlight security policy REST method and url.
    ///</summary>
    ///<returns></returns>
    [OperationContract]
    [WebInvoke(UriTemplate = "clientaccesspolicy.xml", Method="GET", BodyStyle = WebMessageBodyStyle.Bare)]
    XElement ReturnPolicy();
  }

  /// <summary>
  /// Service that returns the Silverlight security policy XML file.  This service allows a Silverlight client to 
  /// run over HTTP (rather the default HTTPS) when using the same port 80 / port 443 as the web site.
  /// </summary>
  public class PolicyHandlerService : IHandlePolicy {

    /// <summary>
    /// Creates an instance of this web service.
    /// </summary>
    /// <param name="baseAddresses">List of base addresses used by service.  These are truncated at the hostname and
    /// used to base the web service.</param>
    /// <param name="hostName">The hostname to be used to truncate the base addresses.</param>
    /// <returns></returns>
    public static ServiceHost Start(IList<Uri> baseAddresses, string hostName) {

      // Only http and net.tcp addresses are kept, so https addresses never get a policy endpoint.
      // The query is lazy and runs again for Count and ToArray.
      var truncatedAndNormalizedBaseAddresses =
        baseAddresses.Where(a => a.Scheme == Uri.UriSchemeHttp || a.Scheme == Uri.UriSchemeNetTcp)
          .Select(a => {
            var absoluteUri = a.AbsoluteUri;
            var index = absoluteUri.IndexOf(hostName, StringComparison.OrdinalIgnoreCase);
            if (index > 0) {
              absoluteUri = absoluteUri.Substring(0, index);
            }
            return new Uri(absoluteUri);
          });
      // Returns null when no address qualifies. Callers must handle a null host.
      if (truncatedAndNormalizedBaseAddresses.Count() == 0) {
        return null;
      }
      // WebServiceHost adds the web behavior that UriTemplate needs. The host is returned
      // unopened.
      var serviceHost = new WebServiceHost(typeof(PolicyHandlerService), truncatedAndNormalizedBaseAddresses.ToArray());
      return serviceHost;
    }

    ///<summary>
    /// Returns the XElement representing the policy.xml file found in the current base address used for this service.
    ///</summary>
    ///<returns></returns>
    public XElement ReturnPolicy() {

      try {
        // The relative path resolves against the process's current directory. The file is read
        // again on every request, and load errors are traced and rethrown.
        return XElement.Load("policy.xml");
      }
      catch (Exception ex) {
        TraceFns.WriteLine("Error retrieving policy file: " + ex);
        throw;
      }
    }
  }
}
