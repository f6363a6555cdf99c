/*
 * Starts and stops a .NET Remoting host for the persistence service. Start first tries the config
 * file, but only when the file exists and has a system.runtime.remoting section. That path is
 * accepted only if a registered well-known type implements IPersistenceService. Otherwise Start
 * builds an HTTP channel in code and marshals the local service instance under its service name.
 * The channel and object stay in static fields so that Stop can disconnect them. If both paths
 * fail, Start logs the failure and throws.
 */
using System;
using System.Configuration;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;

using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Messaging;
using FensaFen.Util;

using log4net;

namespace FensaFen.Persistence.Server {
  /// <summary/>
  public class PersistenceServiceConfigurator {
    private static log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private static IChannel msChannel;
    private static MarshalByRefObject msPersistenceService;
    private static Boolean msUseConsole;

    /// <summary/>
    protected void Application_Start(Object sender, EventArgs e) {
      String logDir = System.Web.HttpRuntime.AppDomainAppPath + "log\\";
      // A FensaFen.ibconfig file in the application's log folder takes precedence; without it,
      // configuration comes from the executing assembly.
      if (File.Exists(logDir + "FensaFen.ibconfig")) {
        FensaFenConfig.ConfigFileLocation = logDir;
      }
      else {
        FensaFenConfig.ConfigFileAssembly = Assembly.GetExecutingAssembly();
      }
    }

    /// <summary>
    /// Start the service using the settings in the FensaFen.ibconfig file.
    /// </summary>
    public static void Start(Boolean pUseConsole) {
      msUseConsole = pUseConsole;
      Boolean success = false;
      if (UseAppConfig()) {
        success = ConfigFileConfiguration();
      }
      if (!success) {
        success = ProgrammaticConfiguration();
      }

      if (!success) {
        Log.Error("Unable to start the PersistenceService");
        throw new PersistenceServerException("Unable to start the PersistenceService");
      }
    }

    /// <summary>
    /// Stop the service and unregister the remote class and channel
    /// </summary>
    public static void Stop() {
      // Only the programmatic path assigns these fields, so after a config-file start Stop leaves
      // everything registered.
      if (msPersistenceService != null) {
        RemotingServices.Disconnect(msPersistenceService);
        ChannelServices.UnregisterChannel(msChannel);
      }
    }

    private static Boolean UseAppConfig() {
      Boolean success = false;

      if (File.Exists(FensaFenConfig.ConfigFileName)) {
        // Both the file and the remoting section must be present; if either is missing, Start
        // falls through to programmatic configuration.
        success = (ConfigurationManager.GetSection("system.runtime.remoting") != null);
      }

      return success;
    }

    private static Boolean ConfigFileConfiguration() {
      String configFilePath = FensaFenConfig.ConfigFileName;

      Boolean foundPersistenceService = false;

      try {
        // The second argument, false, asks for no channel security on the configured channels.
        RemotingConfiguration.Configure(configFilePath, false);
        WellKnownServiceTypeEntry[] remotingServices = RemotingConfiguration.GetRegisteredWellKnownServiceTypes();
        for (Int32 index = 0; index < remotingServices.Length; index++) {
          Log.Warn("URI: " + remotingServices[index].ObjectUri);
          // One matching entry is enough, and later non-matching entries never clear the flag.
          if (typeof(IPersistenceService).IsAssignableFrom(remotingServices[index].ObjectType)) {
            foundPersistenceService = true;
          }
        }
      }
      catch (Exception ex) {
        Log.Error(ex);
        return false;
      }

      if (!foundPersistenceService) {
        Log.Info("PersistenceService not found in app.config file.");
        return false;
      }

      return true;
    }

    private static Boolean ProgrammaticConfiguration() {
      // Without a service name there is no URI to publish under, so this path reports failure.
      if (String.IsNullOrEmpty(PersistenceService.ServiceName)) {
        return false;
      }

      // Start a channel
      try {

        Hashtable channelProps = new Hashtable();
        channelProps.Add("port", PersistenceService.Port);

        // Incoming messages pass through the compression sink first, then the binary formatter;
        // TypeFilterLevel.Low limits which types it deserializes.
        IServerChannelSinkProvider serverSinkProvider = new CompressedServerChannelSinkProvider();
        BinaryServerFormatterSinkProvider binThenSoapServerProvider = new BinaryServerFormatterSinkProvider();
        binThenSoapServerProvider.TypeFilterLevel = TypeFilterLevel.Low;
        serverSinkProvider.Next = binThenSoapServerProvider;

        msChannel = new HttpChannel(channelProps, null, serverSinkProvider);

        // With Off, remote callers receive full exception details.
        RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;

        ChannelServices.RegisterChannel(msChannel, false);

        // Register the server object
        msPersistenceService = (MarshalByRefObject)RemotingPersistenceService.LocalInstance;
        // The existing instance is published at the service-name URI, so every client call reaches
        // this one object.
        RemotingServices.Marshal(msPersistenceService, PersistenceService.ServiceName);
      }
      catch (Exception ex) {
        Log.Error(ex);
        return false;
      }

      return true;
    }
  }

}
