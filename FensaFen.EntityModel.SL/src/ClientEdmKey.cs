using System;
using FensaFen.Core;
using FensaFen.Core.Configuration;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Encapsulates the information needed to connect to an Entity Model EntityServer.
  /// </summary>
  public class ClientEdmKey : IDataSourceKey {

    /// <summary>
    /// The constructors can store null in any of these fields. The getters turn null into
    /// String.Empty, so Equals and GetHashCode never work on a null string.
    /// </summary>
    private String _connectionString = String.Empty;
    private String _keyName;
    private bool _logTraceString;
    private String _tag = String.Empty;

    /// <summary>
    /// Creates a new instance using the value of an EdmKeyElement in the application configuration.
    /// </summary>
    /// <param name="pKeyName">The Name of the EdmKeyElement for which a ClientEdmKey should be created.</param>
    /// <returns>A new ClientEdmKey or null if no such EdmKeyElement exists in the application configuration.</returns>
    public static ClientEdmKey LocateEdmKey(string pKeyName) {

      // Returns null instead of a key when the configuration has no element by that name.
      EdmKeyElement keyElement = FensaFenConfig.Instance.EdmKeys[pKeyName];
      if (keyElement == null) return null;

      return new ClientEdmKey(keyElement);
    }


    /// <summary>
    /// Constructs an instance with the values in a <see cref="EdmKeyElement"/>
    /// EdmKeyElement.
    /// </summary>
    /// <param name="keyElement">The configuration file element from which to create the new instance.</param>
    public ClientEdmKey(EdmKeyElement keyElement) {
      // keyElement must not be null; it is dereferenced with no check.
      _keyName = keyElement.Name;
      _connectionString = keyElement.Connection;
      _logTraceString = keyElement.LogTraceString;
      _tag = keyElement.Tag;
    }

    /// <summary>
    /// Constructs an instance.
    /// </summary>
    /// <param name="name">The name of this key.</param>
    /// <param name="connectionString">The data source connection string.</param>
    public ClientEdmKey(string name, string connectionString)
      : this(name, connectionString, false, null) {
    }

    /// <summary>
    /// Constructs an instance.
    /// </summary>
    /// <param name="name">The name of this key.</param>
    /// <param name="connectionString">The data source connection string.</param>
    /// <param name="logTraceString">if set to <c>true</c>, log the complete data transfer to the ILogger configured for EDM.</param>
    /// <param name="tag">The tag. Intended to contain information to assist the ICQueryInterceptors; the contents are unknown to core.</param>
    public ClientEdmKey(string name, string connectionString, bool logTraceString, string tag) {
      _keyName = name;
      _connectionString = connectionString;
      _logTraceString = logTraceString;
      // The two-argument constructor passes a null tag, and Tag then reads as String.Empty.
      _tag = tag;
    }

    /// <summary>
    /// The data source connection string.
    /// </summary>
    public String ConnectionString {
      get {
        return (_connectionString == null) ? String.Empty : _connectionString;
      }
    }

    /// <summary>
    /// The data transfer logging option.
    /// If set to <c>true, log the full data transfers between client and server as well as the server traffic to the external database into the event log.
    /// </summary>
    public bool LogTraceString {
      get { return _logTraceString; }
    }

    /// <summary>
    /// The key name.
    /// </summary>
    public String Name {
      get {
        return (_keyName == null) ? String.Empty : _keyName;
      }
    }

    /// <summary>
    /// Unstructured string available for custom purposes.
    /// </summary>
    public String Tag {
      get {
        return (_tag == null) ? String.Empty : _tag;
      }
    }


    /// <summary>
    /// Determines whether this instance and another specified object have the same value.
    /// </summary>
    /// <param name="pObject">An ClientEdmKey instance or any other Object.</param>
    /// <returns>true if the value of pObject is the another ClientEdmKey that has the same values as this ClientEdmKey; otherwise, false.</returns>
    public override bool Equals(object pObject) {
      ClientEdmKey vCompareKey = pObject as ClientEdmKey;
      if (vCompareKey == null) return false;
      // Names, connection strings and tags are compared case-sensitively. LogTraceString is left
      // out, so two keys that differ only in that flag are equal.
      if (!vCompareKey.Name.Equals(Name)) return false;
      if (!vCompareKey.ConnectionString.Equals(ConnectionString)) return false;
      if (!vCompareKey.Tag.Equals(Tag)) return false;
      return true;
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>A 32-bit signed integer hash code.</returns>
    public override int GetHashCode() {
      // Hashes the same three normalized fields that Equals compares, and leaves out
      // LogTraceString for the same reason. This keeps equal keys hashing alike.
      return Name.GetHashCode() ^ ConnectionString.GetHashCode() ^ Tag.GetHashCode();
    }
  }

}
