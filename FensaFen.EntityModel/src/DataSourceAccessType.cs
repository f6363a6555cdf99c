using System;
using System.Xml.Serialization;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Enum that defines the type of access available to a DataSource.
  /// </summary>
  [Serializable]
  public enum DataSourceAccessType {
    /// <summary>
    /// XmlEnum fixes the XML names so renaming a member does not change stored configuration.
    /// </summary>
    [XmlEnum(Name = "ReadWrite")]
    ReadWrite,
    [XmlEnum(Name = "ReadOnly")]
    ReadOnly,
    [XmlEnum(Name = "None")]
    None
  }
}
