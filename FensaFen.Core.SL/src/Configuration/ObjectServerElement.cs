using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace FensaFen.Core.Configuration {

  /// <summary>
  /// This configuration class encapsulates the information about a distributed object server.<br />
  /// It is valid for both the client and small-scale server based distribution.
  /// </summary>
  public class ObjectServerElement {

    internal const string DefaultBaseUrl = "http://localhost";
    internal const int DefaultServerPort = 9009;
    internal const string DefaultServiceName = "EntityService";

    /// <summary>
    /// Constructor.
    /// </summary>
    public ObjectServerElement() {
      RemoteBaseUrl = String.Empty;
      ServiceName = String.Empty;
      UseDCS = true;
      ClientSettings = new ClientSettingsElement();
    }

    #region Serialized properties

    [Configuration.ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public bool IsNullInstance {
      get {
        // A "null instance" means equal to a freshly constructed element. That is how
        // ShouldSerializeObjectServer decides whether to omit it.
        return this.Equals( new ObjectServerElement());
      }
    }


    /// <summary>
    /// Configuration settings for client features.
    /// </summary>
    [DescriptionAttribute("Configuration settings for client features.")]
    [XmlElement("clientSettings")]
    public ClientSettingsElement ClientSettings {
      get {
        if (_clientSettings == null) {
          _clientSettings = new ClientSettingsElement();
        }
        return _clientSettings;
      }
      set {
        _clientSettings = value;
      }
    }

    public bool ShouldSerializeClientSettings() {
      return _clientSettings != null && !(_clientSettings.IsNullInstance);
    }

  
    /// <summary>
    /// The URL where the distributed object server is located - Applicable to both client and server.
    /// </summary>
    [DescriptionAttribute("The URL where the distributed object server is located - Applicable to both client and server.")]
    [XmlAttribute("remoteBaseURL"), DefaultValue("")]
    public string RemoteBaseUrl { get; set; }

    

    /// <summary>
    /// The server port that is listening for client requests - Applicable to both client and server.
    /// </summary>
    [DescriptionAttribute("The server port that is listening for client requests - Applicable to both client and server.")]
    [XmlAttribute("serverPort"), DefaultValue(0)]
    public int ServerPort { get; set; }
    

    /// <summary>
    /// The name of the service URL where the object server is located. - Applicable to both client and server.
    /// </summary>
    [DescriptionAttribute("The name of the service URL where the object server is located. - Applicable to both client and server.")]
    [XmlAttribute("serviceName"), DefaultValue("")]
    public string ServiceName { get; set; }
    


    /// <summary>
    /// Determines the serializer to be used to serialize messages to and from the Entity Service.  Advanced feature.
    /// </summary>
    [DescriptionAttribute("Determines the serializer to be used to serialize messages to and from the Entity Service.  Advanced feature.")]
    [XmlAttribute("useDCS"), DefaultValue(true)]
    public bool UseDCS { get; set; }
    
    #endregion

    /// <summary>
    /// This does nothing until a license has been loaded. Once one is, it forwards to the client
    /// settings.
    /// </summary>
    internal void ConstrainSettingsBasedOnLicense() {
      if (!AuthHelper.LicenseLoaded) return;
      if (ClientSettings != null) ClientSettings.ConstrainSettingsBasedOnLicense();
    }

    /// <summary>
    /// Returns a string representation of this object.
    /// </summary>
    public override String ToString() {
      if (String.IsNullOrEmpty(RemoteBaseUrl)) {
        return base.ToString();
      } else if (ServerPort != 0) {
        return String.Format("{0}:{1}/{2}", RemoteBaseUrl, ServerPort, ServiceName);
      } else {
        return String.Format("{0}/{1}", RemoteBaseUrl, ServiceName);
      }
    }

    /// <summary>
    /// Returns whether this instance equals the supplied instance.
    /// </summary>
    public override bool Equals(object obj) {
      // UseDCS is compared, so an element that differs from the defaults only in UseDCS is not
      // a null instance and is serialized.
      var other = obj as ObjectServerElement;
      if (other == null) return false;
      if (Object.ReferenceEquals(this, obj)) return true;
      // This throws if RemoteBaseUrl or ServiceName is null on the other element, for example
      // after deserializing a null value.
      if (other.RemoteBaseUrl.Equals(RemoteBaseUrl)
        && other.ServerPort.Equals(ServerPort)
        && other.ServiceName.Equals(ServiceName)
        && other.UseDCS.Equals(UseDCS)
        && other.ClientSettings.Equals(ClientSettings)
        ) return true;
      return false;
    }

    /// <summary>
    /// Returns a hashcode for this instance.
    /// </summary>
    public override int GetHashCode() {
      return RemoteBaseUrl.GetHashCode() ^ ServerPort.GetHashCode() ^ ServiceName.GetHashCode() ^ ClientSettings.GetHashCode();
    }

    #region Encapsulated class member variables
    private ClientSettingsElement _clientSettings;

    #endregion
  }
}
