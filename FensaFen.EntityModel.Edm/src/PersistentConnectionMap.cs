/*
 * Keeps one session's persistent connections, one per data source key name, created on demand by
 * GetOrCreate. Removing an entry closes its connection first, and enumerating the map yields the
 * connections themselves.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.EntityClient;
using FensaFen.Core;
using FensaFen.EntityModel;

namespace FensaFen.EntityModel.Edm {
  public class PersistentConnectionMap : IEnumerable<PersistentConnection> {

    private Dictionary<String, PersistentConnection> _map = new Dictionary<string, PersistentConnection>();

    internal PersistentConnectionMap(ServerSessionInfo sessionInfo) {
      this.ParentSessionInfo = sessionInfo;
    }

    public ServerSessionInfo ParentSessionInfo { get; private set; }
    /// <summary>
    /// Returns null for an unknown key instead of throwing.
    /// </summary>
    public PersistentConnection this[string dataSourceKeyName] {
      get {
        PersistentConnection connection;
        _map.TryGetValue(dataSourceKeyName, out connection);
        return connection;

      }
    }
    public IEnumerable<String> Keys {
      get {
        return _map.Keys;
      }
    }
    public IEnumerable<PersistentConnection> Values {
      get {
        return _map.Values;
      }
    }
    public bool ContainsKey(string dataSourceKeyName) {
      return _map.ContainsKey(dataSourceKeyName);
    }
    /// <summary>
    /// An unknown key is ignored; otherwise the connection is closed before its entry is dropped.
    /// </summary>
    public void Remove(string dataSourceKeyName) {

      var model = this[dataSourceKeyName];
      if (model == null) return;
      model.Close();
      _map.Remove(dataSourceKeyName);
    }
    public void RemoveAll() {
      // Closes every connection, then empties the map.
      _map.Values.ForEach(pc => pc.Close());
      _map.Clear();
    }

    IEnumerator<PersistentConnection> IEnumerable<PersistentConnection>.GetEnumerator() {
      return _map.Values.GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return _map.Values.GetEnumerator();
    }

    /// <summary>
    /// For a new key, creates and stores a connection that shares the map's session; a known key
    /// returns the existing instance.
    /// </summary>
    internal PersistentConnection GetOrCreate(string dataSourceKeyName) {
      var connection = this[dataSourceKeyName];
      if (connection == null) {
        connection = new PersistentConnection(this.ParentSessionInfo, dataSourceKeyName);
        _map.Add(dataSourceKeyName, connection);
      }
      return connection;
    }

  }
}
