/*
 * Builds the WCF binding, the service host and the client proxy for the PersistenceService.
 * Service.Start and Proxy.Create each first try the serviceModel settings in the config file, but
 * only when that file exists and names "PersistenceService"; otherwise, or if that attempt fails,
 * they build one endpoint from PersistenceService.RemoteServerURL using ConfigureCustomBinding.
 * Service keeps one static ServiceHost that Start fills and Stop closes and clears, so Stop does
 * nothing before a successful Start. Proxy records the address of the channel it created, and
 * WcfPersistenceService reads it after each Create.
 */
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using FensaFen.Util;
using FensaFen.Util.Wcf;
using FensaFen.Util.Wcf.Extensions;

namespace FensaFen.Persistence.Wcf {
  /// <summary>
  /// Static configuration helpers for PersistenceService over WCF.
  /// </summary>
  
  public static class WcfPersistenceServiceConfigurator {
    private static Type msServiceType = typeof(WcfPersistenceService);
    private static string msContractName = typeof(IWcfPersistenceService).FullName;
    /// <summary>
    /// Must equal both the service name in the services section and the client endpoint name, since
    /// both UseAppConfig checks look for it.
    /// </summary>
    private static string msServiceName = "PersistenceService";

    /// <summary>
    /// Configure a CustomBinding, based on a specific URI.
    /// </summary>
    /// <param name="pServerUri">
    /// URI that indicates the scheme for the transport of the binding.
    /// </param>
    /// <param name="pIsServer">
    /// True if the configuration is for a server-side. false otherwise.
    /// </param>
    /// <returns>
    /// Ready-to-use initialized binding configured for specific scheme.
    /// </returns>  
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public static CustomBinding ConfigureCustomBinding(Uri pServerUri, bool pIsServer)
    {
      var elements = new BindingElementCollection();
      string scheme = pServerUri.Scheme;
      // The configured web proxy applies only on the client side and only when ProxyName is
      // non-empty; the server host never routes through a proxy.
      bool useProxy = !String.IsNullOrEmpty(FensaFenConfig.Instance.Remoting.ProxyName) && !pIsServer;

      if (scheme == "http")
      {
        var transportBinding = new HttpTransportBindingElement();
        if (useProxy)
        {
          // WCF ignores ProxyAddress while UseDefaultWebProxy is true, so it is switched off
          // first.
          transportBinding.UseDefaultWebProxy = false;
          transportBinding.ProxyAddress = new Uri(FensaFenConfig.Instance.Remoting.ProxyName);
        }
        elements.Add(transportBinding);
      }
      else if (scheme == "https")
      {
        var transportBinding = new HttpsTransportBindingElement();
        if (useProxy)
        {
          transportBinding.UseDefaultWebProxy = false;
          transportBinding.ProxyAddress = new Uri(FensaFenConfig.Instance.Remoting.ProxyName);
        }
        elements.Add(transportBinding);        
      }
      else if (scheme == "net.tcp")
      {
        // TCP and named-pipe transports take no proxy settings, so useProxy is ignored for them.
        var transportBinding = new TcpTransportBindingElement();
        elements.Add(transportBinding);
      }
      else if (scheme == "net.pipe")
      {
        var transportBinding = new NamedPipeTransportBindingElement();
        elements.Add(transportBinding);
      }
      else
      {
        throw new FensaFenException(String.Format("Unknown scheme '{0}' specified", scheme));
      }

      var messageEncodingBindingElement = new GZipMessageEncodingBindingElement();
      // The GZip encoder goes in at index 0 so the transport element stays last, which
      // CustomBinding requires.
      elements.Insert(0, messageEncodingBindingElement);
      return new CustomBinding(elements);
    }

    /// <summary>
    /// PersistenceServer configuration helpers.
    /// </summary>
    public static class Service { 

      private static ServiceHost msServiceHost;
      private static bool msUseConsole;

      /// <summary>
      /// Configure and start the service.
      /// </summary> 
      /// <param name="pUseConsole">Whether to send output to the console.</param>
      public static void Start(bool pUseConsole) {
        // Tries config-file configuration first, then programmatic; both attempts catch their own
        // errors and return false, so this is the only place that throws.
        bool ok=false;
        msUseConsole = pUseConsole;
        if (UseAppConfig()) {
          ok = ConfigFileConfiguration();
        }
        if (!ok) {
          ok = ProgrammaticConfiguration();
        }
        if (!ok) {
          WriteMsg("Unable to start the PersistenceService");
          throw new PersistenceServerException("Unable to start the PersistenceService");
        }
        // Logs each listening endpoint address after the host has opened.
        foreach (ChannelDispatcher channel in msServiceHost.ChannelDispatchers) {
          foreach (EndpointDispatcher endpoint in channel.Endpoints) {
            WriteMsg("Listening on " + endpoint.EndpointAddress.ToString());
          }
        }
      }

      /// <summary>
      /// Stop the service.
      /// </summary> 
      public static void Stop() {
        if (msServiceHost != null) {
          ((WcfPersistenceService)WcfPersistenceService.LocalInstance).CloseHosts();
          // Close is called only on an opened host, because closing a faulted host throws; Dispose
          // then runs in every state.
          if (msServiceHost.State == CommunicationState.Opened) 
            msServiceHost.Close();
          if (msServiceHost != null)
            ((IDisposable) msServiceHost).Dispose();
          msServiceHost = null;
        }
      }

      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
      private static bool ConfigFileConfiguration() {
        WriteMsg("Automatic configuration of PersistenceService using " + FensaFenConfig.ConfigFileName);
        
        bool ok=false;
        try {
          // no base addresses specified in code
          msServiceHost = new ServiceHost(msServiceType);
          msServiceHost.Open();
          ok = true;

        } catch (Exception ex) {
          // The error is logged and not rethrown so that Start can fall back to programmatic
          // configuration.
          WriteMsg(ex.Message);
          TraceFns.WriteLine(ex.ToString());
        }

        return ok;
      }

      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
      private static bool ProgrammaticConfiguration() {
        WriteMsg("Programmatic configuration of PersistenceService using " + FensaFenConfig.Instance.FileName);
        bool ok=false;
        // A case-insensitive match rejects "PersistenceServer", which is also the name
        // GetPersistenceServerName gives the per-extension server host for an empty extension
        // name.
        if (String.Compare(PersistenceService.ServiceName, "PersistenceServer", true) == 0) {
          var msg = "The ServiceName may not be 'PersistenceServer' when using WCF";
          TraceFns.WriteLine(msg);
          WriteMsg(msg);
          return ok;
        }
        try { 
          msServiceHost = new ServiceHost(msServiceType);
          // Drops any endpoints loaded from config so the host listens only on RemoteServerURL.
          msServiceHost.Description.Endpoints.Clear();
          var uri = new Uri(PersistenceService.RemoteServerURL);
          var binding = WcfPersistenceServiceConfigurator.ConfigureCustomBinding(uri,true);
          msServiceHost.AddServiceEndpoint(msContractName, binding, uri);
          // The throttle is applied before Open, because a host's description cannot change once
          // it is opened.
          WcfPersistenceServerConfigurator.SetThrottle(msServiceHost);
          msServiceHost.Open();
          ok = true;

        } catch (Exception ex) {
          WriteMsg(ex.Message);
          TraceFns.WriteLine(ex.ToString());
        }

        return ok;
      }

      private static void WriteMsg(string msg) {
        TraceFns.WriteLine(msg);
        if (msUseConsole) { Console.WriteLine(msg); }
      }

      /// <summary>
      /// True only when the config file exists and its services section has an entry keyed
      /// "PersistenceService"; a missing section gives false.
      /// </summary>
      private static bool UseAppConfig() {
  
        bool useAppConfig=false;
        if (File.Exists(FensaFenConfig.ConfigFileName)) {
          var section = ConfigurationManager.GetSection("system.serviceModel/services") as System.ServiceModel.Configuration.ServicesSection;
          if (section != null)
            useAppConfig = section.Services.ContainsKey(msServiceName);
        }
        return useAppConfig;
      }

    }
    
    /// <summary>
    /// PersistenceService proxy configuration helpers.
    /// </summary>
    public static class Proxy { 

      /// <summary>
      /// Create a PersistenceService proxy.
      /// </summary>
      /// <exception cref="PersistenceServerException" />
      public static IWcfPersistenceService Create() {
        // A null proxy from the config-file path counts as failure and triggers programmatic
        // creation; if both return null, Create throws.
        bool ok = false;
        IWcfPersistenceService proxy = null;
        if (UseAppConfig()) {
          proxy = ConfigFileConfiguration();
          ok = (proxy != null);
        }
        if (!ok) {
          proxy = ProgrammaticConfiguration();
        }
        if (proxy != null)
          return proxy;

        throw new PersistenceServerException("Unable to create proxy to PersistenceService");
      }

      private static bool UseAppConfig() {
        
        bool useAppConfig=false;
        if (File.Exists(FensaFenConfig.ConfigFileName)) {
          var section = ConfigurationManager.GetSection("system.serviceModel/client") as System.ServiceModel.Configuration.ClientSection;
          if (section != null) {
            // Matches client endpoints by their Name attribute; the first match is enough.
            foreach (System.ServiceModel.Configuration.ChannelEndpointElement ep in section.Endpoints) {
              if (ep.Name == msServiceName) {
                useAppConfig = true;
                break;
              }
            }
          }
        }
        return useAppConfig;
      }

      /// <summary>
      /// Set by whichever configuration created the channel; GetRemoteInstance reads it to detect a
      /// ".svc" address and to report connection failures.
      /// </summary>
      private static string msRemoteAddress;
      /// <summary>
      /// The URI that identifies the PersistenceService (host).
      /// </summary>
      public static string RemoteAddress { get { return msRemoteAddress; } }

      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
      private static IWcfPersistenceService ConfigFileConfiguration() {
        IWcfPersistenceService proxy=null;
        try {
          // Loads the binding and address from the client endpoint named "PersistenceService".
          var factory = new ChannelFactory<IWcfPersistenceService>(msServiceName);
          // CreateChannel does not contact the server, so an unreachable address surfaces only on
          // the first call, such as the Ping in GetRemoteInstance.
          proxy = factory.CreateChannel();
          msRemoteAddress = factory.Endpoint.Address.Uri.AbsoluteUri;
          TraceFns.WriteLine(String.Format("Created proxy to {0} using serviceModel settings in {1}",
            factory.Endpoint.Address.ToString(), FensaFenConfig.ConfigFileName));
        } catch (Exception ex) {
          TraceFns.WriteLine(ex.ToString());
        }
        return proxy;
      }

      [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
      private static IWcfPersistenceService ProgrammaticConfiguration() {
        IWcfPersistenceService proxy=null;
        try { 
          var uri = new Uri(PersistenceService.RemoteServerURL);
          // Passing false marks this as client-side, so the configured web proxy applies to HTTP
          // and HTTPS.
          var binding = WcfPersistenceServiceConfigurator.ConfigureCustomBinding(uri,false);
          var endpoint = new EndpointAddress(uri);
          var factory = new ChannelFactory<IWcfPersistenceService>(binding, endpoint);
          proxy = factory.CreateChannel();
          msRemoteAddress = factory.Endpoint.Address.Uri.AbsoluteUri;
          // The log names "FensaFen.ibconfig" whatever file RemoteServerURL came from.
          TraceFns.WriteLine(String.Format("Created proxy to {0} using {1}",
            uri.AbsoluteUri, "FensaFen.ibconfig"));
        } catch (Exception ex) {
          TraceFns.WriteLine(ex.ToString());
        }
        return proxy;
      }
    } 
  }
}
