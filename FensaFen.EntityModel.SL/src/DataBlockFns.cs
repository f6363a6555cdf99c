using System;
using System.Collections;
using FensaFen.Core;
using System.Linq;

namespace FensaFen.EntityModel {

  /// <summary>
  /// This class contains static methods related to DataBlocks. 
  /// </summary>
  internal static class DataBlockFns {
    /// <summary>
    /// Static method to create a ListOfPairs that wraps a System.Generic.List of the specified type.
    /// </summary>
    /// <param name="type">The type of the objects contained in the list.</param>
    /// <param name="items">The items to be added to the list.</param>
    /// <param name="isOrdered">Whether these items are ordered.</param>
    /// <returns></returns>
    public static IList MakeResultList(Type type, IEnumerable items, bool isOrdered) {
      // Ordered entity results become DataSourceEntityList<T>, and other ordered results become
      // DataSourceResultList<T>. Unordered items go into a plain List<T>.
      if (isOrdered) {
        // An ordered list of entities returned by a query.
        if (typeof(Entity).IsAssignableFrom(type)) {
          return (IList)TypeFns.ConstructGenericInstance(typeof(DataSourceEntityList<>), new Type[] { type }, items); 
        }
        else {
          return (IList)TypeFns.ConstructGenericInstance(typeof(DataSourceResultList<>), new Type[] { type }, items); 
        }
      }
      else {
        // a List created to hold IndexToValues.
        var result = (IList)TypeFns.ConstructGenericInstance(typeof(System.Collections.Generic.List<>), new Type[] { type });
        // List<T> through IList.Add throws for an item that is not assignable to type.
        items.Cast<object>().ForEach(item => result.Add(item));
        return result;
      }
    }
  }
}
