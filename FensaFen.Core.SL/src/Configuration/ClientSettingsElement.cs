using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace FensaFen.Core.Configuration {

  // There is no need to seal this or create additional instances of this type
  // from a feature or for runtime config properties.

  /// <summary>
  /// Configuration element for EntityModel.Client time cross-cutting application settings, which are called from the client.,
  /// to be read when FensaFen.EntityModel.Configuration.EntityModelSettings Instance is initialized.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Not all configuration settings are read by the client, and therefore if you normalize a configuration and attempt to 
  /// store it from an application without the source code for FensaFen.EntityModel.Core.SL.dll, you risk losing some 
  /// configuration settings.  To manipulate these, you must manipulate the file on disk using XML.
  /// </para>
  /// <para>
  /// Ideally you would specify this in your silverlight.config file from the UserModeComponents project.
  /// </para>
  /// </remarks>
  public class ClientSettingsElement {
    #region ctor

    public ClientSettingsElement() {
      IsDistributed = false;
    }

    #endregion

    [XmlIgnore]
    [ConfigEditor(IsVisible=false)]
    public bool IsNullInstance {
      // This is true when every setting equals its constructor default. Because the check goes
      // through Equals, any new property must also be compared there.
      get { return Equals(new ClientSettingsElement()); }
    }

    #region IsDistributed - bool

    [Description("Determines whether a distributed BOS is used.  This can be set to false during development so that a separate server process does not need to be launched.")]
    [XmlAttribute("isDistributed")]
    [DefaultValue(false)]
    public bool IsDistributed { get; set; }

    #endregion

    #region Other Methods

    internal void ConstrainSettingsBasedOnLicense() {

    }

    #endregion

    #region Other

    /// <summary>
    /// Equality covers only IsDistributed; any new setting must be added here.
    /// </summary>
    public override bool Equals(object obj) {
      var other = obj as ClientSettingsElement;
      if (other == null) return false;
      if (ReferenceEquals(this, obj)) return true;
      return other.IsDistributed.Equals(IsDistributed);
    }

    public override int GetHashCode() {
      return IsDistributed.GetHashCode();
    }

    #endregion

  }
}
