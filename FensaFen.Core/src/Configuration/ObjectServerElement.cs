using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace FensaFen.Core.Configuration {
  /// <summary>
  /// Defines the configuration for an application server
  /// </summary>
  public class ObjectServerElement {
    internal const string DefaultBaseUrl = "http://localhost";
    internal const int DefaultServerPort = 9009;
    internal const string DefaultServiceName = "EntityService";

    private ClientSettingsElement _clientSettings;

    private ServerSettingsElement _serverSettings;



    /// <summary>
    /// Creates an instance of the <c>ObjectServerElement</c> class.
    /// </summary>
    public ObjectServerElement() {
      RemoteBaseUrl = string.Empty;
      ServiceName = string.Empty;
      UseDCS = true;
      ClientSettings = new ClientSettingsElement();
      ServiceKeys = new NamedElementCollection<ServiceKeyElement>();
      ServerSettings = new ServerSettingsElement();
    }

    /// <summary>
    /// Whether this instance is null.
    /// </summary>
    /// <remarks>
    /// This property is used by the <see cref="FensaFenConfig"/> editor.
    /// </remarks>
    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public bool IsNullInstance {
      get { return Equals(new ObjectServerElement()); }
    }

    /// <summary>
    /// Get the specified <see cref="ServiceKeyElement"/>.
    /// </summary>
    /// <param name="name">Name of the <see cref="ServiceKeyElement"/> to retrieve.</param>
    /// <param name="throwIfNotFound">Whether to throw an exception if the element is not found. Will return <c>null</c> if not 
    /// found and false.</param>
    /// <exception cref="InvalidOperationException">Thrown when the specified <see cref="ServiceKeyElement"/> does not exist.</exception> 
    public ServiceKeyElement GetServiceKey(string name, bool throwIfNotFound = true) {
      try {
        return GetServiceKeyCore(name);
      }
      catch {
        if (throwIfNotFound) throw;
        return null;
      }
    }

    ServiceKeyElement GetServiceKeyCore(string name) {
      if (string.IsNullOrEmpty(name)) return GetDefaultServiceKey();

      if (ServiceKeys.Count == 0) {
        throw new InvalidOperationException(string.Format("Searching for service key '{0}' but no ServiceKeys defined", name));
      }
      var sk = ServiceKeys[name];
      if (sk != null) return sk;

      throw new InvalidOperationException(string.Format("A ServiceKey named '{0}' was not found. Unable to obtain remote server address.", name));
    }


    /// <summary>
    /// Get the default <see cref="ServiceKeyElement"/>.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when no remote base URL and no <see cref="ServiceKeyElement"/> is defined.</exception> 
    public ServiceKeyElement GetDefaultServiceKey() {
      if (!string.IsNullOrEmpty(RemoteBaseUrl)) {
        return new ServiceKeyElement { RemoteBaseUrl=RemoteBaseUrl, ServerPort=ServerPort, ServiceName=ServiceName };
      }

      if (ServiceKeys.Count == 0) throw new InvalidOperationException("Cannot find ObjectServer or default ServiceKey");
      var sk = ServiceKeys["default"];
      if (sk != null) return sk;
      return ServiceKeys[0];
    }

    /// <summary>
    /// Application server address information - applicable to client but allowed on server.
    /// </summary>
    [Description("Application server address information - applicable to client but allowed on server.")]
    [XmlArray("serviceKeys")]
    [XmlArrayItem("serviceKey")]
    public NamedElementCollection<ServiceKeyElement> ServiceKeys { get; set; }

    /// <summary>
    /// Returns a value to indicate whether the <c>ServiceKeys</c> should be serialized. Should not be called directly.
    /// </summary>
    /// <returns>true if <c>ServiceKeys</c> should be serialized; otherwise, false.</returns>
    /// <remarks>
    /// The <c>XmlSerializer</c> looks for a corresponding ShouldSerialize<i>PropertyName</i> method 
    /// that returns a Boolean value of true or false and uses it to determine whether to serialize the property. This method is 
    /// only queried when the Boolean value ShouldSerialize<i>PropertyName</i> is false. The value of true is assumed unless 
    /// otherwise directed by this return value.
    /// </remarks>
    public bool ShouldSerializeServiceKeys() {
      return ServiceKeys != null && ServiceKeys.Count > 0;
    }

    /// <summary>
    /// Configuration settings for client features.
    /// </summary>
    [Description("Configuration settings for client features.")]
    [XmlElement("clientSettings")]
    public ClientSettingsElement ClientSettings {
      get {
        if (_clientSettings == null) _clientSettings = new ClientSettingsElement();
        return _clientSettings;
      }
      set { _clientSettings = value; }
    }

    /// <summary>
    /// Returns a value to indicate whether the <c>ClientSettings</c> should be serialized. Should not be called directly.
    /// </summary>
    /// <returns>true if <c>ClientSettings</c> should be serialized; otherwise, false.</returns>
    /// <remarks>
    /// The <c>XmlSerializer</c> looks for a corresponding ShouldSerialize<i>PropertyName</i> method 
    /// that returns a Boolean value of true or false and uses it to determine whether to serialize the property. This method is 
    /// only queried when the Boolean value ShouldSerialize<i>PropertyName</i> is false. The value of true is assumed unless 
    /// otherwise directed by this return value.
    /// </remarks>
    public bool ShouldSerializeClientSettings() {
      return _clientSettings != null && !_clientSettings.IsNullInstance;
    }

    /// <summary>
    /// Configuration settings for server features.
    /// </summary>
    [Description("Configuration settings for server features.")]
    [XmlElement("serverSettings")]
    public ServerSettingsElement ServerSettings {
      get {
        if (_serverSettings == null) _serverSettings = new ServerSettingsElement();
        return _serverSettings;
      }
      set { _serverSettings = value; }
    }

    /// <summary>
    /// Returns a value to indicate whether the <c>ServerSettings</c> should be serialized. Should not be called directly.
    /// </summary>
    /// <returns>true if <c>ServerSettings</c> should be serialized; otherwise, false.</returns>
    /// <remarks>
    /// The <c>XmlSerializer</c> looks for a corresponding ShouldSerialize<i>PropertyName</i> method 
    /// that returns a Boolean value of true or false and uses it to determine whether to serialize the property. This method is 
    /// only queried when the Boolean value ShouldSerialize<i>PropertyName</i> is false. The value of true is assumed unless 
    /// otherwise directed by this return value.
    /// </remarks>
    public bool ShouldSerializeServerSettings() {
      return _serverSettings != null && !_serverSettings.IsNullInstance;
    }



    /// <summary>
    /// The URL where the application server is located - Applicable to both client and server.
    /// </summary>
    /// <value>The name of the server.</value>
    [Description("The URL where the application server is located - Applicable to both client and server.")]
    [XmlAttribute("remoteBaseURL")]
    [DefaultValue("")]
    public string RemoteBaseUrl { get; set; }

    /// <summary>
    /// The server port that is listening for client requests - Applicable to both client and server.
    /// </summary>
    /// <value>The server port.</value>
    [Description("The server port that is listening for client requests - Applicable to both client and server.")]
    [XmlAttribute("serverPort")]
    [DefaultValue(0)]
    public int ServerPort { get; set; }

    /// <summary>
    /// The name of the service URL where the application server is located. - Applicable to both client and server.
    /// </summary>
    /// <value>The name of the service.</value>
    [Description("The name of the service URL where the application server is located. - Applicable to both client and server.")]
    [XmlAttribute("serviceName")]
    [DefaultValue("")]
    public string ServiceName { get; set; }


    internal void ConstrainSettingsBasedOnLicense() {
      if (!AuthHelper.LicenseLoaded) return;
      if (ServerSettings != null) ServerSettings.ConstrainSettingsBasedOnLicense();
      if (ClientSettings != null) ClientSettings.ConstrainSettingsBasedOnLicense();
    }

    internal bool UseDCS {
      get;
      private set;
    }

    #region Overrides and Equals/GetHashcode

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString() {
      if (string.IsNullOrEmpty(RemoteBaseUrl)) return base.ToString();
      if (ServerPort != 0) return string.Format("{0}:{1}/{2}", RemoteBaseUrl, ServerPort, ServiceName);
      return string.Format("{0}/{1}", RemoteBaseUrl, ServiceName);
    }

    /// <summary>
    /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
    /// <returns>
    /// 	<c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    /// <remarks>Two instances are considered equal if they have the same property values.</remarks>
    public override bool Equals(object obj) {
      var that = obj as ObjectServerElement;
      if (that == null) return false;
      if (this == obj) return true;
      return that.RemoteBaseUrl.Equals(RemoteBaseUrl) &&
        that.ServerPort.Equals(ServerPort) &&
        that.ServiceName.Equals(ServiceName) &&
        that.ClientSettings.Equals(ClientSettings) &&
        that.ServerSettings.Equals(ServerSettings);
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
    /// </returns>
    public override int GetHashCode() {
      return RemoteBaseUrl.GetHashCode() ^
        ServerPort.GetHashCode() ^
        ServiceName.GetHashCode() ^
        ClientSettings.GetHashCode() ^
        ServerSettings.GetHashCode();
    }

    #endregion
  }
}
