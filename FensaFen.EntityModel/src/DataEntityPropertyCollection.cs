using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Maintains a list of <see cref="DataEntityProperty"/> along with an order index.
  /// </summary>
  public class DataEntityPropertyCollection : ReadOnlyCollection<DataEntityProperty> {

    private Dictionary<string, DataEntityProperty> _map;

    #region ctor

    internal DataEntityPropertyCollection(IList<DataEntityProperty> list)
      : base(list) {
      // Duplicate names throw ArgumentException. Lookups return null for unknown names.
      _map = list.ToDictionary(dp => dp.Name);
    }
    #endregion

    /// <summary>
    /// Indexed lookup of a DataEntityProperty by name.
    /// </summary>
    public DataEntityProperty this[string propertyName] {
      get {
        DataEntityProperty dp;
        _map.TryGetValue(propertyName, out dp);
        return dp;
      }
    }
  }
}
