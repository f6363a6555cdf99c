/*
 * Builds WCF service hosts and client channels for the persistence service and its notification
 * (push) service. Service.Start, Proxy.Create and NotificationServiceProxy.Create each try
 * endpoint settings from the configuration file first. They fall back to settings built in code
 * when that path is not taken or yields null. Failures inside either path are written with
 * TraceFns and turned into null, and only the outer method throws PersistenceServerException.
 * Programmatic data endpoints on both host and client use ConfigureCustomBinding, a
 * GZipMessageEncodingBindingElement over a transport chosen from the URI scheme. Notification
 * endpoints use a duplex HTTP or TCP binding chosen by URL prefix, with matching settings on both
 * sides.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using FensaFen.Persistence;
using FensaFen.Util;
using FensaFen.Util.Wcf.Extensions;

namespace FensaFen.Persistence.Wcf
{
   static class WcfPersistenceServerConfigurator
   {
      private const string HostedServiceExtension = ".svc";

      /// <summary>
      /// Contract names are the interfaces' full names, passed as strings to AddServiceEndpoint.
      /// The service type's full name is also one of the keys looked up in the services
      /// configuration section.
      /// </summary>
      private static Type msServiceType = typeof(WcfPersistenceServer);
      private static string msContractName = typeof(IWcfPersistenceServer).FullName;
      private static string msPushContractName = typeof(INotificationService).FullName;

      // Currently we support a single network connection for NBS
      private static void AddNotificationServiceEndpoint( ServiceHost pHost, string pPersistenceServerName )
      {
         // try and get the data source extension from the persistence server name
         int firstIndex = pPersistenceServerName.IndexOf( "_" );
         // Takes everything after the first underscore, e.g. "PersistenceServer_EU" gives "EU". A
         // name with no underscore, or one that starts with it, gives an empty extension, which
         // the name builder then leaves off.
         string dse = firstIndex > 0 ? pPersistenceServerName.Substring( firstIndex + 1 ) : string.Empty;
         // build a URI appropriate to the protocol we're using
         string uri = GetNotificationServiceUrl( GetNotificationServiceName( dse ) );
         // specify the appropriate binding
         Binding binding = null;
         // Any URL beginning with http, https included, gets a duplex HTTP binding, and every
         // other scheme gets NetTcpBinding. The MaxValue timeouts keep the reliable session and
         // the receive wait from closing an idle duplex channel between notifications.
         if (uri.StartsWith("http")) {
            binding = new WSDualHttpBinding() {
               MessageEncoding = WSMessageEncoding.Mtom,
               Security = { Mode = WSDualHttpSecurityMode.None },
               ReliableSession = { InactivityTimeout = TimeSpan.MaxValue },
               ReceiveTimeout = TimeSpan.MaxValue
            };
         } else {
            // Security is off and reliable session disabled, the same settings the client builds
            // in NotificationServiceProxy.ProgrammaticConfiguration; the two sides must agree.
            binding = new NetTcpBinding() {
               Security = { Mode = SecurityMode.None },
               ReliableSession = { Enabled = false },
            };
         }
         TraceFns.WriteLine("Adding an endpoint for " + uri);
         // add the PUSH service contract
         pHost.AddServiceEndpoint(msPushContractName, binding, uri);
      }

      /// <summary>
      /// Reads the scheme of the first endpoint only, so it must run after the main endpoint is
      /// added (with none, Endpoints[0] throws) and before Open. net.tcp and net.pipe hosts get 100
      /// concurrent calls and sessions; any other scheme, such as http, gets 1000.
      /// </summary>
      internal static void SetThrottle(ServiceHost pHost) {
         string scheme = pHost.Description.Endpoints[0].Address.Uri.Scheme;
         int max = 10;
         if ((scheme == "net.tcp") || (scheme == "net.pipe")) {
            max = 100;
         } else {
            max = 1000;
         }
         var throttle = new ServiceThrottlingBehavior();
         throttle.MaxConcurrentCalls = max;
         throttle.MaxConcurrentSessions = max;
         pHost.Description.Behaviors.Add(throttle);
      }
      
      private static string GetServiceAddress(string pServiceName) {
         if (pServiceName.StartsWith("/")) {
            pServiceName = pServiceName.Substring(1);
         }
         if (PersistenceService.Port != 0) {
            return string.Format("{0}:{1}/{2}", PersistenceService.RemoteBaseURL, PersistenceService.Port, pServiceName);
         } else {
            return string.Format("{0}/{1}", PersistenceService.RemoteBaseURL, pServiceName);
         }
      }

      /// <summary>
      /// Used by both the programmatic host (pIsServer true) and the client proxy (false), so both
      /// ends get the same element stack. Only http, https, net.tcp and net.pipe are accepted; any
      /// other scheme throws FensaFenException. Every transport allows messages up to
      /// Int32.MaxValue bytes.
      /// </summary>
      public static CustomBinding ConfigureCustomBinding(Uri pServerUri, bool pIsServer)
      {
         BindingElementCollection bindingElements = new BindingElementCollection();
         String scheme = pServerUri.Scheme;
         int maxReceivedMessageSize = Int32.MaxValue;
         // A web proxy applies only on the client side and only when a proxy name is configured;
         // http and https are the only transports that use it.
         bool useProxy = !String.IsNullOrEmpty(FensaFenConfig.Instance.Remoting.ProxyName) && !pIsServer;
         if (scheme == "http")
         {
            HttpTransportBindingElement httpTBE = new HttpTransportBindingElement();
            if (useProxy) {
               // The default system proxy is switched off so that the explicit ProxyAddress is the
               // one used.
               httpTBE.UseDefaultWebProxy = false;
               httpTBE.ProxyAddress = new Uri(FensaFenConfig.Instance.Remoting.ProxyName);
            }
            httpTBE.MaxReceivedMessageSize = maxReceivedMessageSize;
            bindingElements.Add(httpTBE);
         }
         else if (scheme == "https")
         {
            HttpsTransportBindingElement httpsTBE = new HttpsTransportBindingElement();
            if (useProxy) {
               httpsTBE.UseDefaultWebProxy = false;
               httpsTBE.ProxyAddress = new Uri(FensaFenConfig.Instance.Remoting.ProxyName);
            }
            httpsTBE.MaxReceivedMessageSize = maxReceivedMessageSize;
            bindingElements.Add(httpsTBE);
         }
         else if (scheme == "net.tcp")
         {
            TcpTransportBindingElement tcpTBE = new TcpTransportBindingElement();
            tcpTBE.MaxReceivedMessageSize = maxReceivedMessageSize;
            bindingElements.Add(tcpTBE);
         }
         else if (scheme == "net.pipe")
         {
            NamedPipeTransportBindingElement npTBE = new NamedPipeTransportBindingElement();
            npTBE.MaxReceivedMessageSize = maxReceivedMessageSize;
            bindingElements.Add(npTBE);
         }
         else
         {
            throw new FensaFenException(String.Format("Unknown scheme '{0}' specified", scheme));
         }
         // Add binary message encoding followed by GZip compression
         GZipMessageEncodingBindingElement binElem = new GZipMessageEncodingBindingElement();
         // Reader quotas are raised to the largest XmlDictionaryReaderQuotas values, so large
         // arrays, long strings and deep graphs are not rejected while decoding.
         binElem.ReaderQuotas.MaxArrayLength = System.Xml.XmlDictionaryReaderQuotas.Max.MaxArrayLength;
         binElem.ReaderQuotas.MaxDepth = System.Xml.XmlDictionaryReaderQuotas.Max.MaxDepth;
         binElem.ReaderQuotas.MaxStringContentLength = System.Xml.XmlDictionaryReaderQuotas.Max.MaxStringContentLength;
         // Inserted at index 0 because a CustomBinding needs the encoder above the transport and
         // the transport last. The transport was added first, so the encoder goes in front of it.
         bindingElements.Insert(0, binElem);

         return new CustomBinding(bindingElements);
      }

      /// <summary>
      /// When the configured service name contains ".svc", the notification endpoint sits under the
      /// hosted service. E.g. "App/PersistenceServer.svc" with extension "EU" gives
      /// "App/PersistenceServer_EU.svc/NotificationService". Otherwise the result is
      /// "NotificationService_EU", or plain "NotificationService" for an empty extension. The
      /// extension must not be null, since its Length is read.
      /// </summary>
      private static string GetNotificationServiceName(string pDataSourceExtensionName) {
         if (FensaFenConfig.Instance.Remoting.ServiceName.Contains(HostedServiceExtension)) {
            // extract the virtual directory name that we need for the relative Uri for NBS
            string[] parts = FensaFenConfig.Instance.Remoting.ServiceName.Split(new char[] { '/' });
            string persistenceServerName = "PersistenceServer" + (pDataSourceExtensionName.Length > 0 ? "_" + pDataSourceExtensionName : "");
            return String.Format("{0}/{1}.svc/NotificationService", parts[0], persistenceServerName);
         } else {
            return "NotificationService" + (pDataSourceExtensionName.Length > 0 ? "_" + pDataSourceExtensionName : "");
         }
      }
      
      private static string GetNotificationServiceUrl(string pServiceName) {
         // and the hostname we're using
         string[] baseUrl = FensaFenConfig.Instance.Remoting.RemoteBaseUrl.Split(new char[] { ':' });
         string protocol = baseUrl[0].ToLower().StartsWith("http") ? "http" : "net.tcp";
         // create the proper path
         return string.Format("{0}:{1}:{2}/{3}", protocol, baseUrl[1], FensaFenConfig.Instance.NotificationService.ServerPort, pServiceName);
      }

      /// <summary>
      /// Maps the configuration's binding name to a binding, loading the named binding
      /// configuration when one is given. Any other binding name returns null, and the caller skips
      /// that endpoint.
      /// </summary>
      private static Binding GetNotificationServiceBinding(ServiceEndpointElement pElement) { 
         switch (pElement.Binding) {
            case "netTcpBinding":
               if (String.IsNullOrEmpty(pElement.BindingConfiguration)) {
                  return new NetTcpBinding();
               } else {
                  return new NetTcpBinding(pElement.BindingConfiguration);
               }
            case "wsDualHttpBinding":
               if (String.IsNullOrEmpty(pElement.BindingConfiguration)) {
                  return new WSDualHttpBinding();
               } else {
                  return new WSDualHttpBinding(pElement.BindingConfiguration);
               }
         }
         return null;
      }

      public static class Service
      {
         /// <summary>
         /// Tries the configuration file when it names this service, then code-built settings if
         /// that gave no host. Either path returns an already opened host, so its channel
         /// dispatchers list the addresses actually listening.
         /// </summary>
         public static ServiceHost Start(IWcfPersistenceServer pServer, string pServiceName)
         {
            ServiceHost host = null;

            if (UseAppConfig(pServiceName))
            {
               host = ConfigFileConfiguration(pServer, pServiceName);
            }

            if (host == null)
            {
               host  = ProgrammaticConfiguration(pServer, pServiceName);
            }

            if (host != null)
            {
               // see what methods of listening we've got so far
               foreach (ChannelDispatcher cd in host.ChannelDispatchers) {
                  foreach (EndpointDispatcher ed in cd.Endpoints) {
                     // generate some user information
                     TraceFns.WriteLine(pServiceName + " is listening on " + ed.EndpointAddress.ToString());
                  }
               }
               return host;
            }
            else
            {
               throw new PersistenceServerException(String.Format("Unable to start {0} service", pServiceName));
            }
         }

         private static bool UseAppConfig(string pServiceName)
         {
            bool useConfig = false;

            // The host reads the AppDomain's own configuration file. A service entry counts if it
            // is keyed by the service type's full name or by the given service name.
            if (File.Exists(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile))
            {
               ServicesSection serviceModelSection = ConfigurationManager.GetSection("system.serviceModel/services") as ServicesSection;

               if (serviceModelSection != null)
               {
                  useConfig =
                  serviceModelSection.Services.ContainsKey(msServiceType.FullName) ||
                  serviceModelSection.Services.ContainsKey(pServiceName);
               }
            }

            return useConfig;
         }

         private static ServiceHost ConfigFileConfiguration(IWcfPersistenceServer pServer, string pServiceName)
         {
            ServiceHost host = null;

            try
            {
               // Hosting an existing object requires InstanceContextMode.Single, which
               // WcfPersistenceServer declares. WCF fills Description.Endpoints from a
               // configuration entry whose name matches the service type's full name. Only when
               // that gives none are endpoints copied by hand from the entry named pServiceName.
               host = new ServiceHost(pServer);
               if (host.Description.Endpoints.Count == 0)
               {
                  // Find the service by name or by type.
                  ServicesSection serviceModelSection = ConfigurationManager.GetSection("system.serviceModel/services") as ServicesSection;
                  BindingsSection bindingsSection = ConfigurationManager.GetSection("system.serviceModel/bindings") as BindingsSection;

                  if (serviceModelSection.Services.ContainsKey(pServiceName))
                  {
                     // Add each service endpoint.
                     foreach (ServiceEndpointElement endpoint in serviceModelSection.Services[pServiceName].Endpoints)
                     {
                        // Only a customBinding with the configuration name
                        // "compressedBinaryBinding" is built here, by loading that named
                        // configuration. Other custom bindings reach
                        // GetNotificationServiceBinding, get null and are left out.
                        if (endpoint.Binding == "customBinding" && endpoint.BindingConfiguration == "compressedBinaryBinding")
                        {
                           Binding binding = new CustomBinding(endpoint.BindingConfiguration);
                           host.AddServiceEndpoint(endpoint.Contract, binding, endpoint.Address);
                        } else {
                           Binding binding = GetNotificationServiceBinding(endpoint);
                           if (binding != null) { 
                              host.AddServiceEndpoint(endpoint.Contract, binding, endpoint.Address);
                           }
                        }
                     }
                  }
               }

               // With no endpoints the host is not opened and null is returned, as it is after any
               // exception, so Start falls back to ProgrammaticConfiguration.
               if (host.Description.Endpoints.Count > 0)
               {
                  host.Open();
                  TraceFns.WriteLine(String.Format("Started {0} service using serviceModel settings in {1}", pServiceName, FensaFenConfig.ConfigFileName));
                  return host;
               }
            }
            catch (Exception ex)
            {
               TraceFns.WriteLine(ex.ToString());
            }

            return null;
         }

         private static ServiceHost ProgrammaticConfiguration(IWcfPersistenceServer pServer, string pServiceName)
         {
            ServiceHost host = null;

            try
            {
               host = new ServiceHost(pServer);
               // The data endpoint must be added before SetThrottle, which reads Endpoints[0]. The
               // notification endpoint, when enabled, is added second on the same host.
               Uri serverUri = new Uri(GetServiceAddress(pServiceName));
               CustomBinding binding = WcfPersistenceServerConfigurator.ConfigureCustomBinding(serverUri, true);
               // add this to the dispatcher
               host.AddServiceEndpoint(msContractName, binding, serverUri);
               // if NBS enabled, add the endpoint to the client
               if (FensaFenConfig.Instance.NotificationService.Enabled) {
                  // Passing the service name lets AddNotificationServiceEndpoint recover the data
                  // source extension after its first underscore.
                  AddNotificationServiceEndpoint(host, pServiceName);
               }
               // Behaviors have to be in place before Open, so throttling is set at this point.
               SetThrottle(host);
               host.Open();
               TraceFns.WriteLine(String.Format("Started {0} service using {1}", pServiceName, FensaFenConfig.Instance.FileName));
               return host;
            }
            catch (Exception ex)
            {
               TraceFns.WriteLine(ex.ToString());
            }

            return null;
         }
      }

      public static class Proxy
      {
         public static IWcfPersistenceServer Create(string pServiceName)
         {
            IWcfPersistenceServer server = null;
            string serviceName = pServiceName;
            // A hosted name ending in ".svc" is cut to the text between the last '/' and the last
            // '.'. E.g. "App/PersistenceServer_EU.svc" gives firstIndex 4 and length 24 - 4 = 20,
            // so "PersistenceServer_EU". The short name is only used to find a configuration
            // endpoint; the fallback builds its URL from the full name.
            if (pServiceName.EndsWith(HostedServiceExtension)) {
               // extract the endpoint name from the Uri
               int firstIndex = pServiceName.LastIndexOf("/") + 1;
               int lastIndex = pServiceName.LastIndexOf(".") - firstIndex;
               serviceName = pServiceName.Substring(firstIndex, lastIndex);
            }

            if (UseAppConfig(serviceName))
            {
               server = ConfigFileConfiguration(serviceName);
            }

            if (server == null)
            {
               server = ProgrammaticConfiguration(pServiceName);
            }

            if (server != null)
            {
               return server;
            }
            else
            {
               throw new PersistenceServerException(String.Format("Unable to create proxy to {0} service", pServiceName));
            }
         }

         private static bool UseAppConfig(string pServiceName)
         {
            bool useConfig = false;

            // Unlike the host check, this tests that FensaFenConfig.ConfigFileName exists. It then
            // reads the client section through ConfigurationManager and matches an endpoint by its
            // Name.
            if (File.Exists(FensaFenConfig.ConfigFileName))
            {
               ClientSection clientSection = ConfigurationManager.GetSection("system.serviceModel/client") as ClientSection;

               if (clientSection != null)
               {
                  foreach (ChannelEndpointElement cee in clientSection.Endpoints)
                  {
                     if (cee.Name == pServiceName)
                     {
                        useConfig = true;
                        break;
                     }
                  }
               }
            }

            return useConfig;
         }

         private static IWcfPersistenceServer ConfigFileConfiguration(string pServiceName)
         {
            IWcfPersistenceServer server = null;

            try
            {
               // The factory is built from the named client endpoint in configuration. Errors are
               // logged by message only and leave the result null, so Create can fall back.
               ChannelFactory<IWcfPersistenceServer> factory = new ChannelFactory<IWcfPersistenceServer>(pServiceName);
               server = factory.CreateChannel();
               TraceFns.WriteLine(String.Format("Created proxy to {0} using serviceModel settings in {1}", factory.Endpoint.Address.ToString(), FensaFenConfig.ConfigFileName));
            }
            catch (Exception ex)
            {
               TraceFns.WriteLine(ex.Message);
            }

            return server;
         }

         private static IWcfPersistenceServer ProgrammaticConfiguration(string pServiceName)
         {
            IWcfPersistenceServer server = null;

            try
            {
               Uri serverUri = new Uri(GetServiceAddress(pServiceName));
               // false marks the client side, so a configured web proxy is applied for http and
               // https.
               CustomBinding binding = ConfigureCustomBinding(serverUri, false);
               EndpointAddress remoteAddress = new EndpointAddress(serverUri);
               ChannelFactory<IWcfPersistenceServer> factory = new ChannelFactory<IWcfPersistenceServer>(binding, remoteAddress);
               server = factory.CreateChannel();
               TraceFns.WriteLine(String.Format("Created proxy to {0} using {1}", serverUri.AbsoluteUri, "FensaFen.ibconfig"));
            }
            catch (Exception ex)
            {
               TraceFns.WriteLine(ex.Message);
            }

            return server;
         }
      }

      public static class NotificationServiceProxy
      {
         public static INotificationService Create(string pDataSourceExtensionName, INotificationServiceCallback pCallback)
         {
            INotificationService server = null;
            // The name comes from the same builder the host uses. It serves both as the
            // configuration endpoint name and as the path in the code-built URL.
            string serviceName = GetNotificationServiceName(pDataSourceExtensionName);

            if (UseAppConfig(serviceName))
            {
               server = ConfigFileConfiguration(serviceName, pCallback);
            }

            if (server == null)
            {
               server = ProgrammaticConfiguration(serviceName, pCallback);
            }

            if (server != null)
            {
               return server;
            }
            else
            {
               throw new PersistenceServerException(String.Format("Unable to create proxy to {0} service", serviceName));
            }
         }

         private static bool UseAppConfig(string pServiceName)
         {
            bool useConfig = false;

            if (File.Exists(FensaFenConfig.ConfigFileName))
            {
               ClientSection clientSection = ConfigurationManager.GetSection("system.serviceModel/client") as ClientSection;

               if (clientSection != null)
               {
                  foreach (ChannelEndpointElement cee in clientSection.Endpoints)
                  {
                     if (cee.Name == pServiceName)
                     {
                        useConfig = true;
                        break;
                     }
                  }
               }
            }

            return useConfig;
         }

         private static INotificationService ConfigFileConfiguration(string pServiceName, INotificationServiceCallback pCallback)
         {
            INotificationService server = null;

            try
            {
               // The InstanceContext wraps pCallback so that calls pushed by the server over the
               // duplex channel arrive on it.
               DuplexChannelFactory<INotificationService> factory = new DuplexChannelFactory<INotificationService>(new InstanceContext(pCallback), pServiceName);
               server = factory.CreateChannel();
               TraceFns.WriteLine(String.Format("Created proxy to {0} using serviceModel settings in {1}", factory.Endpoint.Address.ToString(), FensaFenConfig.ConfigFileName));
            }
            catch (Exception ex)
            {
               TraceFns.WriteLine(ex.Message);
            }

            return server;
         }

         private static INotificationService ProgrammaticConfiguration(string pServiceName, INotificationServiceCallback pCallback)
         {
            INotificationService server = null;

            try
            {
               string uri = GetNotificationServiceUrl(pServiceName);
               Binding binding = null;
               if (uri.StartsWith("http")) {
                  WSDualHttpBinding httpBinding = new WSDualHttpBinding() {
                        MessageEncoding = WSMessageEncoding.Mtom,
                        Security = { Mode = WSDualHttpSecurityMode.None }
                     };
                  // A duplex HTTP client must listen for callbacks at its own address, built from
                  // the machine name, the configured client port and a new Guid path. Each proxy
                  // created therefore gets a distinct address on the same port.
                  string callbackHost = String.Format("http://{0}:{1}/{2}", System.Environment.MachineName, FensaFenConfig.Instance.NotificationService.ClientPort, Guid.NewGuid());
                  httpBinding.ClientBaseAddress = new Uri(callbackHost);
                  // MaxValue timeouts match those on the host's duplex HTTP endpoint, so an idle
                  // session is not dropped.
                  httpBinding.ReliableSession.InactivityTimeout = TimeSpan.MaxValue;
                  httpBinding.ReceiveTimeout = TimeSpan.MaxValue;
                  
                  binding = httpBinding;
               } else {
                  // Security is off and reliable session disabled, to match the host's TCP
                  // notification endpoint.
                  binding = new NetTcpBinding() {
                     Security = { Mode = SecurityMode.None },
                     ReliableSession = { Enabled = false },
                  };
               }
               DuplexChannelFactory<INotificationService> factory = new DuplexChannelFactory<INotificationService>(new InstanceContext(pCallback), binding, uri);
               server = factory.CreateChannel();
               TraceFns.WriteLine(String.Format("Created proxy to {0} using {1}", uri, "FensaFen.ibconfig"));
            }
            catch (Exception ex)
            {
               TraceFns.WriteLine(ex.Message);
            }

            return server;
         }

      }
   }
}
