using System;
using FensaFen.Core;
using FensaFen.Core.Configuration;

namespace FensaFen.EntityModel {
  /// <summary>
  /// The EdmKey identifies each EdmDataManager to FensaFen. 
  /// </summary>
  public class ClientEdmKey : IDataSourceKey {

    /// <summary>
    /// Fields may hold null when set from a constructor or a configuration element; the public
    /// properties turn null into String.Empty, so Equals and GetHashCode never see null.
    /// </summary>
    private string _keyName;                // Backing field 
    private String _connectionString = String.Empty;     // Backing field 
    private bool _logTraceString;           // Backing field 
    private String _tag = String.Empty;     // Backing field 

    /// <summary>
    /// Create a new ClientEdmKey using the supplied connection name and connection string.
    /// </summary>
    /// <param name="name">The name of this ClientEdmKey.</param>
    /// <param name="connectionString">The connection string.</param>
    public ClientEdmKey(string name, string connectionString)
      : this(name, connectionString, false, null) { }

    /// <summary>
    /// Create a new ClientEdmKey using the supplied connection name and connection string.
    /// </summary>
    /// <param name="keyElement">A configuration key element which provides named values.</param>
    public ClientEdmKey(EdmKeyElement keyElement) {

      // Values are copied as they stand, so any null in the element is left to the property
      // getters to replace.
      this._keyName = keyElement.Name;
      this._connectionString = keyElement.Connection;
      this._logTraceString = keyElement.LogTraceString;
      this._tag = keyElement.Tag;
    }

    /// <summary>
    /// Create a new ClientEdmKey by providing all of the initialization values.
    /// </summary>
    /// <param name="name">A string for debugging purposes.</param>
    /// <param name="connectionString">A valid ADO.NET connection string.</param>
    /// <param name="logTraceString">Set to 'true' if the generated SQL should be logged.</param>
    /// <param name="tag">Any desired value.</param>
    public ClientEdmKey(string name, string connectionString,
        bool logTraceString, string tag) {
      this._keyName = name;
      this._connectionString = connectionString;
      this._logTraceString = logTraceString;
      this._tag = tag;
    }

    /// <summary>
    /// Locate an EdmKeyElement for the given name using the FensaFen configuration.
    /// </summary>
    /// <param name="pKeyName">Name of the EdmKey to be located.</param>
    /// <returns>EdmKey or null if an EdmKey could not be found.</returns>
    public static ClientEdmKey LocateEdmKey(string pKeyName) {

      // The name is used as the lookup key in the configured EdmKeys collection.
      EdmKeyElement keyElement = FensaFenConfig.Instance.EdmKeys[pKeyName];

      // A null element yields null rather than an exception, so callers must check the result.
      return (keyElement == null) ?
          null :
          new ClientEdmKey(keyElement);

    }

    #region IDataSourceKey Members

    /// <summary>
    /// Gets the connection string.
    /// </summary>
    /// <value>The connection string.</value>
    public string ConnectionString {
      get {
        // Null reads as String.Empty, so a key built with no connection string equals one built
        // with "".
        return _connectionString == null ? String.Empty : _connectionString;
      }
    }

    /// <summary>
    /// Gets a value indicating whether this EdmKey should log Trace strings.
    /// </summary>
    /// <value><c>true</c> if log its executing trace strings; otherwise, <c>false</c>.</value>
    public bool LogTraceString {
      get { return _logTraceString; }
    }

    /// <summary>
    /// Gets the name of this data source key.
    /// </summary>
    /// <value>The data key name.</value>
    public string Name {
      get {
        return _keyName == null ? String.Empty : _keyName;
      }
    }

    /// <summary>
    /// Gets the tag.
    /// </summary>
    /// <value>The tag.</value>
    public string Tag {
      get { return _tag == null ? String.Empty : _tag; }
    }
    #endregion

    /// <summary>
    /// Compare two ClientEdmKeys for equivalency.
    /// </summary>
    /// <param name="pObject">object to compare to this EdmKey.</param>
    /// <returns>true if objects are equal or false if they are not.</returns>
    public override bool Equals(object pObject) {
      ClientEdmKey edmKey = pObject as ClientEdmKey;
      if (edmKey == null)
        return false;
      // Identity is Name, ConnectionString and Tag only; two keys that differ only in
      // LogTraceString are equal.
      if (!edmKey.Name.Equals(this.Name))
        return false;
      if (!edmKey.ConnectionString.Equals(this.ConnectionString))
        return false;
      if (!edmKey.Tag.Equals(this.Tag))
        return false;
      return true;
    }

    /// <summary>
    /// Returns a hash code for this ClientEdmKey. 
    /// </summary>
    /// <returns>Value that can be used as a hash code.</returns>
    public override int GetHashCode() {
      // This uses the same three properties as Equals, so equal keys hash alike; XOR of the
      // null-safe values never throws.
      return this.Name.GetHashCode() ^ this.ConnectionString.GetHashCode() ^ this.Tag.GetHashCode();
    }
  }
}
