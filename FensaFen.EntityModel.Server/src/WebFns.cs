/*
 * Reports to code in this assembly whether WCF hosting runs services in ASP.NET compatibility
 * mode.
 */
namespace FensaFen.EntityModel.Server
{
  using System.ServiceModel;
  using System.ServiceModel.Activation;
  using System.ServiceModel.Description;
  using System.ServiceModel.Web;
  using System.Web;
  using Linq;
  using Core;

  public static class WebFns
  {
    /// <summary>
    /// Read on every access with no caching, so callers see the hosting environment's current
    /// value.
    /// </summary>
    internal static bool AspNetCompatibilityEnabled
    {
      get { return ServiceHostingEnvironment.AspNetCompatibilityEnabled; }
    }
  }
}
