using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace FensaFen.Core.Configuration {
  /// <summary>
  /// Defines a key in a service configuration section
  /// </summary>
  public class ServiceKeyElement : KeyElement {

    /// <summary>
    /// Constructs a new <see cref="ServiceKeyElement"/> instance
    /// </summary>
    public ServiceKeyElement() : base() {
      // Strings start empty rather than null so Equals, GetHashCode and ToString can call members
      // on them, matching the DefaultValue("") used for XML serialization.
      this.RemoteBaseUrl = string.Empty;
      this.ServiceName = string.Empty;
    }

    /// <summary>
    /// Copies constructor
    /// </summary>
    /// <param name="key">The key to copy</param>
    public ServiceKeyElement(ServiceKeyElement key)
      : base(key) {
      // The base constructor copies the inherited key fields; these lines copy the fields this
      // class adds.
      this.RemoteBaseUrl = key.RemoteBaseUrl;
      this.ServerPort = key.ServerPort;
      this.ServiceName = key.ServiceName;
    }

    /// <summary>
    /// Constructs a new <see cref="ServiceKeyElement"/> instance with the given key name
    /// </summary>
    /// <param name="keyName">The key name to set to the new instance</param>
    public ServiceKeyElement(string keyName)
      : this() {
      this.Name = keyName;
    }

    /// <summary>
    /// The URL where the application server is located - Applicable to both client and server.
    /// </summary>
    [XmlAttribute("remoteBaseURL"), Description("The URL where the application server is located - Applicable to both client and server."), DefaultValue("")]
    public string RemoteBaseUrl { get; set; }

    /// <summary>
    /// The server port that is listening for client requests - Applicable to both client and server.
    /// </summary>
    [XmlAttribute("serverPort"), Description("The server port that is listening for client requests - Applicable to both client and server."), DefaultValue(default(int))]
    public int ServerPort { get; set; }

    /// <summary>
    /// The name of the service URL where the application server is located. - Applicable to both client and server.
    /// </summary>
    [XmlAttribute("serviceName"), Description("The name of the service URL where the application server is located. - Applicable to both client and server."), DefaultValue("")]
    public string ServiceName { get; set; }

    /// <summary>
    /// Compares for equality
    /// </summary>
    public override bool Equals(object obj) {
      var key = obj as ServiceKeyElement;
      if (key == null)
        return false;
      // base.Equals compares the inherited key fields, and all three service fields must match as
      // well.
      if (base.Equals(obj) && key.RemoteBaseUrl.Equals(this.RemoteBaseUrl) && key.ServerPort.Equals(this.ServerPort) && key.ServiceName.Equals(this.ServiceName))
        return true;
      return false;
    }

    /// <summary>
    /// Retrieves the hashcode
    /// </summary>
    public override int GetHashCode() {
      // Hashes exactly the fields Equals compares, so equal keys always give equal hash codes.
      return base.GetHashCode() ^ this.RemoteBaseUrl.GetHashCode() ^ this.ServerPort.GetHashCode() ^ this.ServiceName.GetHashCode();
    }

    /// <summary>
    /// Retrieves a string representation of this instance
    /// </summary>
    public override string ToString() {
      // Without a URL only the name is shown, and the port appears only when it is non-zero, e.g.
      // "Main - srv:8080/Data" or "Main - srv/Data".
      if (string.IsNullOrEmpty(RemoteBaseUrl))
        return Name;
      else if (ServerPort != default(Int32))
        return string.Format("{0} - {1}:{2}/{3}", Name, RemoteBaseUrl, ServerPort, ServiceName);
      else return string.Format("{0} - {1}/{2}", Name, RemoteBaseUrl, ServiceName);
    }
    
  }

}
