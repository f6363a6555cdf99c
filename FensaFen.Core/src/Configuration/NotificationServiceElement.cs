/*
 * Holds the notification service settings as XML attributes, with value equality over ClientPort
 * and Enabled that IsNullInstance uses to detect an untouched default instance.
 */
namespace FensaFen.Core.Configuration {
  using System;
  using System.Xml.Serialization;
  using System.ComponentModel;

  public class NotificationServiceElement {

    /// <summary>
    /// ctor
    /// </summary>
    public NotificationServiceElement() {
      Enabled = false;
    }

    /// <summary>
    /// Whether this instance holds only the default settings.
    /// </summary>
    [ConfigEditor(IsVisible = false)]
    [XmlIgnore]
    public bool IsNullInstance {
      // Compares against a freshly built default via Equals, so an instance with Enabled false and
      // ClientPort 0 reports true.
      get { return Equals(new NotificationServiceElement()); }
    }

    /// <summary>
    /// Enabled
    /// </summary>
    [DefaultValue(false)]
    [XmlAttribute("enabled")]
    [Description("Determines whether the NotificationService should be enabled on the server.")]
    public bool Enabled { get; set; }

    /// <summary>
    /// ClientPort
    /// </summary>
    [DefaultValue(0)]
    [XmlAttribute("clientPort")]
    [Description("The client port used with the NotificationService when using http - Applicable to Client only")]
    public Int32 ClientPort { get; set; }

    public override string ToString() {
      return Enabled ? "Enabled" : "Disabled";
    }

    public override bool Equals(Object obj) {
      var nse = obj as NotificationServiceElement;
      // Null or any other type is never equal.
      if (nse == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return nse.ClientPort.Equals(ClientPort) && nse.Enabled.Equals(Enabled);
    }

    public override int GetHashCode() {
      // Combines the same two fields that Equals compares, so equal instances produce equal
      // hashes.
      return ClientPort.GetHashCode() ^ Enabled.GetHashCode();
    }

  }
}
