using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Contains a list of EntityProperties and provides indexed lookup operations.
  /// </summary>
  public class EntityPropertyCollection : ReadOnlyCollection<EntityProperty> {

    private Dictionary<MemberInfo, EntityProperty> _mapMi;
    private Dictionary<string, EntityProperty> _map;
    

    #region ctor
    /// <summary>
    /// Ordinals are assigned during base construction, before the maps are built.
    /// </summary>
    internal EntityPropertyCollection(IEnumerable<EntityProperty> properties)
      : base(ReorderAndAssignOrdinals(properties)) {

      // ToDictionary throws ArgumentException on duplicate names or duplicate PropertyInfo, and on
      // a null PropertyInfo key.
      _map = Items.ToDictionary(ep => ep.Name, ep => ep);
      _mapMi = Items.ToDictionary(ep => (MemberInfo)ep.PropertyInfo, ep => ep);
    }

    private static IList<EntityProperty> ReorderAndAssignOrdinals(IEnumerable<EntityProperty> properties) {
      // The original index goes with each property so that ties within one inheritance depth keep
      // their given order.
      var newProperties = properties.Select((p, i) => Tuple.Create(p, i))
          .OrderBy( tpl => (GetSortValue(tpl.Item1, tpl.Item2)))
          .Select(tpl => tpl.Item1)
          .ToList();
      // Only data properties are numbered, contiguously from 0 in sorted order; other property
      // kinds are skipped.
      var n = -1;
      foreach (var dataProperty in newProperties.OfType<DataEntityProperty>()) {
        dataProperty._ordinal = ++n;
      }
      return newProperties;
    }

    private static Int32 GetSortValue(EntityProperty p, Int32 originalIndex) {
      // we want inheritance at the front of our list.
      var typeOrder = p.EntityType.GetSelfAndBaseClasses().Count();
      // Base-class properties sort first because of their smaller depth. This assumes fewer than
      // 1000 properties per type: for example, depth 2 at index 5 gives 2005, which still sorts
      // before depth 3 at index 0, which gives 3000.
      return typeOrder * 1000 + originalIndex;
    }
    #endregion

    /// <summary>
    /// Returns the <see cref="EntityProperty"/> for the specified property name.
    /// </summary>
    public EntityProperty this[string propertyName] {
      get {
        EntityProperty ep;
        // An unknown name returns null rather than throwing.
        _map.TryGetValue(propertyName, out ep);
        return ep;
      }
    }

    /// <summary>
    /// Returns the <see cref="EntityProperty"/> for the specified <see cref="MemberInfo"/>.
    /// </summary>
    public EntityProperty this[MemberInfo propertyInfo] {
      get {
        EntityProperty ep;
        // An unknown member returns null rather than throwing.
        _mapMi.TryGetValue(propertyInfo, out ep);
        return ep;
      }
    }
  }
}
