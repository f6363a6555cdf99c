/*
 * Adds an Entity Framework connection string and a SQL-logging flag to the name and tag that
 * KeyElement keeps; all of them serialize as XML attributes.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

using FensaFen.Core;


namespace FensaFen.Core.Configuration
{
  public class EdmKeyElement : KeyElement
  {
    /// <summary>
    /// Connection starts empty to match its DefaultValue of "", so XmlSerializer omits the
    /// attribute until a value is set.
    /// </summary>
    public EdmKeyElement() {
      Connection = string.Empty;
    }

    public EdmKeyElement(EdmKeyElement key)
      : base(key) {
      Connection = key.Connection;
      LogTraceString = key.LogTraceString;
    }

    public EdmKeyElement(string keyName)
      : this() {
      Name = keyName;
    }

    [Description("The Entity Framework connection string")]
    [XmlAttribute("connection")]
    [DefaultValue("")]
    public string Connection { get; set; }

    [Description("Whether to log the generated SQL from Entity Framework queries")]
    [DefaultValue(false)]
    [XmlAttribute("logTraceString")]
    public bool LogTraceString { get; set; }

    public override bool Equals(object obj) {
      var other = obj as EdmKeyElement;
      if (other == null) return false;
      return base.Equals(obj) && string.Equals(other.Connection, Connection) && Equals(other.LogTraceString, LogTraceString);
    }

    public override int GetHashCode() {
      // A null Connection adds 0 to the XOR instead of throwing.
      return base.GetHashCode() ^ (Connection != null ? Connection.GetHashCode() : 0) ^ LogTraceString.GetHashCode();
    }

    public override string ToString() {
      // For example, Name "Main" with Connection "cs" gives "Main:  cs", with two spaces after the
      // colon.
      return Name + ":  " + Connection;
    }
  }
}
