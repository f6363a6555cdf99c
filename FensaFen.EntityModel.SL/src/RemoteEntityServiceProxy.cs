/*
 * Client-side proxy for the entity service that turns the contract's Begin/End pairs into blocking
 * calls and converts connection failures into EntityServerConnectionException. The constructor
 * records where the hosting application was loaded from, and Initialize checks that before running
 * the base setup. CheckEntityServiceConnection never returns normally, because every path throws.
 */
using System;
using System.ServiceModel;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Handles communication with EntityServer's ServiceContract by translating from 
  /// '*Async' calls to the '*Complete' callbacks.
  /// </summary>
  internal class RemoteEntityServiceProxy : RemoteEntityServiceProxyBase<IEntityServiceContractAsync> {

    /// <summary>
    /// Source URI of the running application, read once at construction and checked by Initialize.
    /// </summary>
    private Uri _appSource;

    public RemoteEntityServiceProxy() {

      _appSource = System.Windows.Application.Current.Host.Source;
    }

    #region Public methods

    public override void Initialize() {
      // A file scheme means the application was opened from disk rather than served by a web site,
      // so there is no service to reach; throwing here keeps base.Initialize from running at all.
      if (_appSource.Scheme == "file") {
        string msg = "Service communications cannot be started.  If running in Visual Studio, make sure that the web application project is the startup project.";
        throw new EntityServerConnectionException(msg);
      }
      base.Initialize();
    }

    #endregion

    #region Class overrides

    public override bool Ping() {
      // EndPing waits on the async result, so this method and GetEntityServerName block the caller
      // until the server replies or the call fails.
      IAsyncResult ar = _entityServiceClient.BeginPing(null, null);
      return _entityServiceClient.EndPing(ar);
    }

    public override ServiceNameInfo GetEntityServerName(string dataSourceExtension, string compositionContextName) {
      IAsyncResult ar = _entityServiceClient.BeginGetEntityServerName(dataSourceExtension, compositionContextName, null, null);
      return _entityServiceClient.EndGetEntityServerName(ar);
    }

    /// <summary>
    /// The caller always gets an EntityServerConnectionException, with the incoming exception kept
    /// as its inner exception; only the message varies with the kind of failure.
    /// </summary>
    public override void CheckEntityServiceConnection(Exception exception) {

      if (exception is CommunicationException) {
        // This will happen if someone is running a Silverlight app within the context of a web site and they have not included the VPP in their Global.asax
        var communicationException = exception as CommunicationException;
        // A security failure inside a communication error keeps its original message unchanged.
        if (communicationException.InnerException is System.Security.SecurityException) {
          throw new EntityServerConnectionException(communicationException.Message, communicationException);
        }
        // Messages that already mention EntityServer only get a prefix; any other communication
        // failure gets a longer diagnostic message built from ServiceUri and BrowsableServiceUri.
        var message = communicationException.Message.Contains("EntityServer")
          ? "Unable to connect to EntityServer. " + communicationException.Message
          : "There is no endpoint listening on " + this.ServiceUri + " that could accept calls from this application. " +
            "If running in Visual Studio, make sure CopyLocal=true is set for all FensaFen assembly references in the web project to ensure that these assemblies are copied to the bin folder. " +
            "Also check that the global.asax contains code to register the DevForce VirtualPathProvider, or that the EntityService.svc and EntityServer.svc files are present. " +
            "To check if the service is running, open your internet browser and navigate to '" + BrowsableServiceUri + "'. " +
            "If the service page shows errors, these should help diagnose the problem with the service. " +
            "If the service is running, then also make sure that the endpoint bindings match between client and server, and that the server's ClientApplicationType is either 'Silverlight' or 'Both'.  Check the server's debug log file for more information.";
        throw new EntityServerConnectionException(message, communicationException);
      }

      throw new EntityServerConnectionException(exception.Message, exception);
    }

    #endregion
  }
}
