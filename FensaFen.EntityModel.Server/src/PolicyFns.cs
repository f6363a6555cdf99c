/*
 * Exposes a cross-domain policy file over a REST endpoint added to a WCF service host, and loads
 * that file from disk when it is requested.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel.Server
{
  static class PolicyFns
  {
    public static void EnablePolicyRetrieval(ServiceHost host)
    {
      // Returns early if an IHandlePolicy endpoint already exists, so repeated calls add no second
      // endpoint.
      if (host.Description.Endpoints.Find(typeof(IHandlePolicy)) != null) return;

      // Only an http base address is used; without one, no policy endpoint is added.
      var baseUri = host.BaseAddresses.FirstOrDefault(a => a.Scheme == "http");
      if (baseUri == null) return;

      TraceFns.WriteLine("Enabling policy retrieval for cross domain access"); 

      // Create the policy URI
      // base uri ends with /EntityService.svc - we want to make the policy file visible at the root
      var uriStr = baseUri.AbsoluteUri;
      var index = uriStr.IndexOf(host.Description.Name, StringComparison.OrdinalIgnoreCase);
      if (index > 0)
      {
        uriStr = uriStr.Substring(0, index);
      }

      // add the REST endpoint
      host.AddServiceEndpoint(typeof(IHandlePolicy), new WebHttpBinding(), uriStr)
        .Behaviors.Add(new WebHttpBehavior());

    }

    public static XElement ReturnPolicy()
    {
      TraceFns.WriteLine("Policy file requested");
      try
      {
        // The relative path resolves against the process's current directory; load errors are
        // logged, then rethrown.
        var element = XElement.Load("policy.xml");
        return element; 
      }
      catch (Exception ex)
      {
        TraceFns.WriteLine("Error retrieving policy file: " + ex.ToString());
        throw; 
      }

    }


  }
}
