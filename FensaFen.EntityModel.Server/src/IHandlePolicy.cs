using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml.Linq;

namespace FensaFen.EntityModel.Server
{
  /// <summary>
  /// Service contract defining a method to return the policy file used for cross domain access.
  /// </summary>
  [ServiceContract]
  public interface IHandlePolicy
  {
    /// <summary>
    /// Returns the policy file used to configure cross domain access.
    /// </summary>
    /// <returns>The policy file.</returns>
    [OperationContract]
    [WebInvoke(
        UriTemplate = "clientaccesspolicy.xml",
        Method="GET",
        BodyStyle = WebMessageBodyStyle.Bare)]
    XElement ReturnPolicy();
  }
}
