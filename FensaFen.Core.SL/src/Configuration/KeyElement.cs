using System.ComponentModel;
using System.Xml.Serialization;

namespace FensaFen.Core.Configuration {
  // There is no need to seal this or create additional instances of this type
  // from a feature or for runtime config properties.

  /// <summary>
  /// Base class of configuration elements required to create connections to the four FensaFen providers:  Ado, EntityFramework, NHibernate,
  /// com and ads.  The specific requirement is simply that the object must have a Moniker property.
  /// </summary>
  public abstract class KeyElement : INamedElement {

    /// <summary>
    /// Initialize a KeyElement to the following default values:
    /// Moniker: empty string
    /// </summary>
    protected KeyElement() {
      // Name and Tag start as empty strings rather than null.
      Name = string.Empty;
      Tag = string.Empty;
    }

    /// <summary>
    /// Initialize a keyElement from another keyElement.  Used for making copies - normally you should normalize an FensaFenConfig instance to
    /// itself, but in certain cases it may still be necessary to CloneKeySettings.
    /// </summary>
    /// <param name="key"></param>
    protected KeyElement(KeyElement key) {
      // Only the base fields are copied here. Derived copy constructors copy their own fields.
      Name = key.Name;
      Tag = key.Tag;
    }

    #region Name - string

    /// <summary>
    /// The moniker by which this settingsize will be accessed in both code and config.  For KeyElements (EF, ADO, etc.)
    /// use KeyElement.CreateBuilder; for Policies use Policy.CreateBuilder; for PolicySets use PolicySet.CreateBuilder, so that
    /// the elements will get properly populated.
    /// </summary>
    [Description("The name (moniker) by which this element will be referenced in code.")]
    [XmlAttribute("name")]
    public string Name { get; set; }

    #endregion

    #region tag - string

    /// <summary>
    /// With DefaultValue(""), an empty Tag is omitted when serialized.
    /// </summary>
    [XmlAttribute("tag")]
    [DefaultValue("")]
    [Description("A free-form field for developer's custom use")]
    public string Tag { get; set; }

    #endregion

  }
}
