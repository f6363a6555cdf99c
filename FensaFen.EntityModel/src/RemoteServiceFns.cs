/*
 * Builds the addresses, bindings and host behaviors used to expose and reach the entity server and
 * notification services. Service names are built from a data source extension and a composition
 * context name, then turned into URLs using the remote base URL and port of the configured service
 * key. The binding factories pick a transport from the URI scheme and pair it with GZip-wrapped
 * binary encoding, duplex bindings for push, or a reflection-loaded polling duplex binding for
 * Silverlight. The host helpers check for an existing mex endpoint or throttling behavior before
 * adding their own.
 */
using System;
using System.Xml;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Collections.Concurrent;

using FensaFen.Core;
using FensaFen.Core.Composition;
using FensaFen.Core.Configuration;
using FensaFen.Core.Wcf;
using FensaFen.Core.Wcf.Extensions;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Routines to assist in configuring <see cref="EntityServer"/> and <see cref="NotificationService"/>
  /// services.
  /// </summary>
  public static partial class RemoteServiceFns {

    internal const string HostedServiceExtension = ".svc";
    internal const string SilverlightAddress = "/sl";
    internal const char DSExtension_Delimiter = '_';
    internal const char CCName_Delimiter = '+';

    /// <summary>
    /// Adjusts the moniker when the service key name contains a folder. For example, a key name of
    /// "App/EntityServer" with moniker "Foo" gives "App/Foo". Only the first segment is kept, so
    /// "a/b/c" also yields the folder "a".
    /// </summary>
    internal static string GetBaseAddress(string serviceMoniker, string serviceKeyName=null) {
      var serviceKey = FensaFenConfig.Instance.ObjectServer.GetServiceKey(serviceKeyName, true);
      var baseAddressName = serviceMoniker;
      // if serviceKey contains a folder then we need to adjust the serviceMoniker, because the 
      // serviceMoniker which is relative to the serviceKey then refers to an entirely different folder
      if (serviceKey.ServiceName.IndexOf('/') >= 0) {
        var extendedFolder = serviceKey.ServiceName.Split('/').First();
        baseAddressName = string.Format("{0}/{1}", extendedFolder, serviceMoniker);
      }
      return BuildAddress(baseAddressName, serviceKeyName);
    }

    /// <summary>
    /// Builds the name from up to two suffixes, and the default composition context adds none. For
    /// example, extension " Dev" and context "Test" give "EntityServer_Dev+Test". Trim runs only on
    /// non-empty values, so a whitespace-only extension yields "EntityServer_".
    /// </summary>
    internal static string GetEntityServerServiceName(string dataSourceExtension, string compositionContextName) {
      var dataSourceSuffix = string.IsNullOrEmpty(dataSourceExtension) ?
        string.Empty :
        DSExtension_Delimiter + dataSourceExtension.Trim();
      var compCtxSuffix = string.IsNullOrEmpty(compositionContextName) || compositionContextName == CompositionContext.Default.Name
        ? string.Empty
        : CCName_Delimiter + compositionContextName.Trim();
      return string.Format("EntityServer{0}{1}", dataSourceSuffix, compCtxSuffix);
    }

    /// <summary>
    /// Removes at most one leading '/'. For a Silverlight endpoint, it then appends "/sl" unless
    /// the name already ends with it, ignoring case, so "EntityServer/SL" stays as it is.
    /// </summary>
    internal static string GetServiceAddress(string serviceName, bool isSLEndpoint, string serviceKeyName=null) {
      if (serviceName.StartsWith("/")) {
        // strip off leading '/' if any
        serviceName = serviceName.Substring(1);
      }
      // append '/sl' suffix if necessary
      if (isSLEndpoint && !serviceName.EndsWith(SilverlightAddress, StringComparison.OrdinalIgnoreCase)) {
        serviceName += SilverlightAddress;
      }
      return BuildAddress(serviceName, serviceKeyName);
    }

    /// <summary>
    /// The configured service key supplies the base URL and port, and the result has no leading
    /// slash issues only if the caller already stripped one.
    /// </summary>
    private static string BuildAddress(string serviceName, string serviceKeyName) {
      var serviceKey = FensaFenConfig.Instance.ObjectServer.GetServiceKey(serviceKeyName, true);
      // In an address the composition context delimiter '+' stands as '~': Mono's HttpListener matches no path holding a '+'.
      serviceName = serviceName.Replace(CCName_Delimiter, '~');
      // assume format is 'http://domain'
      if (serviceKey.ServerPort != 0) {
        return string.Format("{0}:{1}/{2}", serviceKey.RemoteBaseUrl, serviceKey.ServerPort, serviceName);
      } else {
        return string.Format("{0}/{1}", serviceKey.RemoteBaseUrl, serviceName);
      }
    }

    /// <summary>
    /// Uses "&gt; 0" rather than "&gt;= 0", so an address that begins with ".svc" counts as not
    /// hosted. The match ignores case.
    /// </summary>
    internal static bool IsHosted(string address) {
      return address.IndexOf(HostedServiceExtension, StringComparison.OrdinalIgnoreCase) > 0;
    }

    /// <summary>
    /// For example, "/app/EntityServer.svc/sl" becomes "/app/EntityServer/sl", then
    /// "/app/EntityServer", and returns "EntityServer". The ".svc" removal is case-sensitive. A
    /// path with no '/' is returned after only that removal.
    /// </summary>
    internal static string GetServiceMoniker(string path) {
      var s = path.Replace(HostedServiceExtension, string.Empty);
      if (s.IndexOf('/')<0) return s;
      s = s.Replace(SilverlightAddress, string.Empty);
      return s.Split('/').Last();
    }

    /// <summary>
    /// Returns an existing IMetadataExchange endpoint unchanged. Otherwise it enables HTTP GET
    /// metadata and adds a mex endpoint at the relative address "mex" over the mex HTTP binding.
    /// </summary>
    public static ServiceEndpoint AddMexEndpoint(ServiceHost host) {
      var se = host.Description.Endpoints.Find(typeof(IMetadataExchange));
      if (se != null) return se;
      var metadataBehavior = new ServiceMetadataBehavior();
      metadataBehavior.HttpGetEnabled = true;
      host.Description.Behaviors.Add(metadataBehavior);
      return host.AddServiceEndpoint(typeof(IMetadataExchange), 
        MetadataExchangeBindings.CreateMexHttpBinding(), 
        "mex");
    }

    /// <summary>
    /// Does nothing if a throttling behavior is already present. It reads the first base address,
    /// so the host needs at least one. TCP and named pipe hosts get 100 concurrent calls and
    /// sessions, and every other scheme gets 1000.
    /// </summary>
    public static void AddThrottlingBehavior(ServiceHost host)  {
      if (host.Description.Behaviors.Contains(typeof(ServiceThrottlingBehavior))) {
        return;
      }

      var scheme = host.BaseAddresses[0].Scheme;
      int maxCalls = 10;
      if (scheme == "net.tcp" || scheme == "net.pipe") {
        maxCalls = 100;
      } else {
        maxCalls = 1000;
      }
      ServiceThrottlingBehavior throttle = new ServiceThrottlingBehavior();
      throttle.MaxConcurrentCalls = maxCalls;
      throttle.MaxConcurrentSessions = maxCalls;
      host.Description.Behaviors.Add(throttle);
    }

    /// <summary>
    /// The configuration flag chooses, per contract, between the data contract serializer and the
    /// NetDataContractSerializer. The choice is written to the trace.
    /// </summary>
    public static void AddSerializationBehavior(ContractDescription contract) {
      var useDCS = FensaFenConfig.Instance.ObjectServer.UseDCS;
      if (useDCS) {
        ParameterizedDataContractSerializerOperationBehavior.SetBehaviorForContract(contract);
        TraceFns.WriteLine("Using DC serializer for " + contract.Name);
      } else {
        NetDataContractSerializerOperationBehavior.SetBehaviorForContract(contract);
        TraceFns.WriteLine("Using NDC serializer for " + contract.Name);
      }
    }

    #region Standard binding routines
    /// <summary>
    /// Supports http, https, net.tcp and net.pipe. Any other scheme throws FensaFenException.
    /// </summary>
    public static Binding GetDefaultStandardBinding(string scheme) {
      var bindingElements = new BindingElementCollection();

      TransportBindingElement transportElm;
      if(scheme == Uri.UriSchemeHttp) {
        transportElm = new HttpTransportBindingElement();
      } else if(scheme == Uri.UriSchemeHttps) {
        transportElm = new HttpsTransportBindingElement();
      } else if(scheme == Uri.UriSchemeNetTcp) {
        transportElm = new TcpTransportBindingElement();
      } else if (scheme == Uri.UriSchemeNetPipe) {
        transportElm = new NamedPipeTransportBindingElement();
      } else {
        throw new FensaFenException(string.Format("Unknown scheme '{0}' specified", scheme));
      }
      transportElm.MaxReceivedMessageSize = int.MaxValue;
      bindingElements.Add(transportElm);

      // Reader quotas are set on the inner encoder, and the cast assumes the GZip element wraps a
      // BinaryMessageEncodingBindingElement. Inserting the encoder at index 0 places it before the
      // transport, which a CustomBinding requires to be last.
      var msgEncodingElm = new GZipMessageEncodingBindingElement();
      SetReaderQuotas(((BinaryMessageEncodingBindingElement)msgEncodingElm.InnerMessageEncodingBindingElement).ReaderQuotas);
      bindingElements.Insert(0, msgEncodingElm);

      var customBinding = new CustomBinding(bindingElements);
      return customBinding;
    }

    /// <summary>
    /// Raises only the array length, depth and string content limits to their maximums. The other
    /// reader quotas keep their current values.
    /// </summary>
    public static void SetReaderQuotas(System.Xml.XmlDictionaryReaderQuotas quotas) {
      quotas.MaxArrayLength = System.Xml.XmlDictionaryReaderQuotas.Max.MaxArrayLength;
      quotas.MaxDepth = System.Xml.XmlDictionaryReaderQuotas.Max.MaxDepth;
      quotas.MaxStringContentLength = System.Xml.XmlDictionaryReaderQuotas.Max.MaxStringContentLength;
    }

    #endregion

    #region Push binding routines
    /// <summary>
    /// Any scheme starting with "http", including https, gets a WSDualHttpBinding with MTOM and no
    /// security. Every other scheme gets an unsecured NetTcpBinding without reliable sessions.
    /// Inactivity and receive timeouts are unlimited.
    /// </summary>
    public static System.ServiceModel.Channels.Binding GetDefaultPushBinding(string scheme, bool isServer) {
      Binding binding = null;
      if (scheme.StartsWith("http")) {
        binding = new WSDualHttpBinding {
          MessageEncoding = WSMessageEncoding.Mtom,
          Security = {Mode = WSDualHttpSecurityMode.None}
        };
        // The client callback address uses the configured client port plus a new GUID path. Each
        // client binding therefore listens on a distinct path of the same port.
        if (!isServer) {
          // prevent port conflicts
          var clientAddress = string.Format("{0}://{1}:{2}/{3}", scheme, Environment.MachineName, 
              FensaFenConfig.Instance.NotificationService.ClientPort, Guid.NewGuid());
            ((WSDualHttpBinding)binding).ClientBaseAddress = new Uri(clientAddress);
        }
        ((WSDualHttpBinding)binding).ReliableSession.InactivityTimeout = TimeSpan.MaxValue;
        ((WSDualHttpBinding)binding).ReceiveTimeout = TimeSpan.MaxValue;            
        ((WSDualHttpBinding)binding).MaxReceivedMessageSize = int.MaxValue;
        ((WSDualHttpBinding)binding).MaxBufferPoolSize = int.MaxValue;
      } else {
        binding = new NetTcpBinding {
          Security = {Mode = SecurityMode.None},
          ReliableSession = {Enabled = false},
          MaxReceivedMessageSize = int.MaxValue,
          MaxBufferSize = int.MaxValue
        };
      }
      return binding;          
    }

    /// <summary>
    /// For http and https, the PollingDuplexHttpBinding is built through reflection and set through
    /// dynamic, so the PollingDuplex assembly is needed only at run time. It allows multiple
    /// messages per poll, one-hour timeouts and a 3-second maximum output delay. Other schemes get
    /// the same NetTcpBinding as GetDefaultPushBinding.
    /// </summary>
    public static System.ServiceModel.Channels.Binding GetDefaultSilverlightPushBinding(string scheme) {
      Binding binding = null;
      if (scheme.StartsWith("http")) {
        // Only support PollingDuplex for Silverlight.
        var pollingDuplexAssembly = ReflectionFns.GetAssembly("System.ServiceModel.PollingDuplex");
        if (pollingDuplexAssembly == null) {
          throw new FensaFenException("The NotificationService for Silverlight clients requires assembly 'System.ServiceModel.PollingDuplex.dll'. You can find this assembly in the 'Microsoft SDKs\\Silverlight\\v4.0\\Libraries\\Server' folder.  Be sure to copy it to your bin folder.");
        }
        var pollingDuplexType = pollingDuplexAssembly.GetType("System.ServiceModel.PollingDuplexHttpBinding");
        if (pollingDuplexType == null) {
          throw new FensaFenException("Cannot find type 'System.ServiceModel.PollingDuplexHttpBinding'");
        }
        var pollingDuplexModeType = pollingDuplexAssembly.GetType("System.ServiceModel.Channels.PollingDuplexMode");
        var modeValue = Enum.Parse(pollingDuplexModeType, "MultipleMessagesPerPoll");
        var pollingDuplexHttpBinding = Activator.CreateInstance(pollingDuplexType, modeValue);
        var securityModeType = pollingDuplexAssembly.GetType("System.ServiceModel.PollingDuplexHttpSecurityMode");
        dynamic pd = pollingDuplexHttpBinding;
        pd.InactivityTimeout = TimeSpan.FromHours(1);
        pd.ReceiveTimeout = TimeSpan.FromHours(1);
        pd.MaxOutputDelay = TimeSpan.FromSeconds(3);
        pd.MaxReceivedMessageSize = int.MaxValue;
        pd.MaxBufferSize = int.MaxValue;
        // Only https switches the polling duplex security mode to Transport. Plain http keeps the
        // binding's default mode.
        if (scheme == Uri.UriSchemeHttps) {
          pd.Security.Mode = (dynamic)Enum.Parse(securityModeType, "Transport");
        }
        binding = pd;
      } else {
        binding = new NetTcpBinding {
          Security = {Mode = SecurityMode.None},
          ReliableSession = {Enabled = false},
          MaxReceivedMessageSize = int.MaxValue,
          MaxBufferSize = int.MaxValue
        };
      }
      return binding;
    }
    #endregion

    #region Silverlight binding routines
    /// <summary>
    /// Uses the same GZip-over-binary encoding as the standard binding. net.tcp throws
    /// NotSupportedException, and net.pipe or any other scheme throws FensaFenException.
    /// </summary>
    public static Binding GetDefaultSilverlightBinding(string scheme) {
      var bindingElements = new BindingElementCollection();

      TransportBindingElement transportElm;
      if(scheme == Uri.UriSchemeHttp) {
        transportElm = new HttpTransportBindingElement();
      } else if(scheme == Uri.UriSchemeHttps) {
        transportElm = new HttpsTransportBindingElement();
      } else if (scheme == Uri.UriSchemeNetTcp) {
        throw new NotSupportedException("net.tcp is only supported for Silverlight when using the serviceModel section of a .config file (ServiceReferences.ClientConfig in Silverlight).");
      } else {
        throw new FensaFenException(string.Format("Unknown scheme '{0}' specified", scheme));
      }
      transportElm.MaxReceivedMessageSize = int.MaxValue;
      bindingElements.Add(transportElm);

      var msgEncodingElm = new GZipMessageEncodingBindingElement();
      SetReaderQuotas(((BinaryMessageEncodingBindingElement)msgEncodingElm.InnerMessageEncodingBindingElement).ReaderQuotas);
      bindingElements.Insert(0, msgEncodingElm);

      var customBinding = new CustomBinding(bindingElements);
      return customBinding;
    }
    #endregion
    internal static string GetNotificationServiceName(string entityServerUri) {
      return entityServerUri + "/NotificationService";
    }
  }
}
