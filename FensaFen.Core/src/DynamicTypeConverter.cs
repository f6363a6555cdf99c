/*
 * Converts anonymous-type objects into instances of runtime-generated types: it finds or creates
 * the DynamicTypeInfo for the anonymous type, deconstructs the values and constructs the dynamic
 * type from them. The collection overload resolves the item type first and returns a generic list
 * typed to the dynamic type.
 */
using System;
using System.Collections;
using FensaFen.Core.Reflection;
using System.Linq;

namespace FensaFen.Core {

  public static class DynamicTypeConverter {

    public static object Convert(object anonObject) {
      // Null input yields null rather than an exception.
      if (anonObject == null) return null;

      var anonType = anonObject.GetType();
      if (!FensaFen.Core.AnonymousFns.IsAnonymousType(anonType))
        throw new ArgumentException("Argument must be an object of anonymous type");
        
      var dynamicTypeInfo = DynamicTypeInfo.FindOrCreate(anonType);
      var deconAnonObj = AnonymousFns.Deconstruct(anonObject, true);
      var dynamicInstance = AnonymousFns.Construct(dynamicTypeInfo.DynamicType, deconAnonObj);

      return dynamicInstance;
    }

    public static IEnumerable Convert(IEnumerable anonObjects) {
      var anonType = GetItemType(anonObjects);
      // Null when the input is null or no item type can be resolved.
      if (anonType == null) return null;

      if (!FensaFen.Core.AnonymousFns.IsAnonymousType(anonType))
        throw new ArgumentException("Argument must be an IEnumerable of anonymous types");
      
      var dynamicTypeInfo = DynamicTypeInfo.FindOrCreate(anonType);
      var deconAnonObjs = AnonymousFns.DeconstructMany(anonObjects, true, anonType);
      var dynamicItems = AnonymousFns.ConstructMany(dynamicTypeInfo.DynamicType, deconAnonObjs);
      
      // The list is typed to the dynamic type, so callers get strongly typed elements.
      var dynamicList = TypeFns.MakeGenericList(dynamicTypeInfo.DynamicType);
      dynamicItems.ForEach(o => dynamicList.Add(o));

      return dynamicList;
    }

    /// <summary>
    /// The first element's runtime type wins; the collection's declared element type is used only
    /// when the first item is null or there are no items.
    /// </summary>
    private static Type GetItemType(IEnumerable items) {
      if (items == null) return null;
      var firstItem = items.Cast<object>().FirstOrDefault();
      // this nuance is needed because FirstOrDefault returns null for an empty enumerable.
      if (firstItem == null) {
        return TypeFns.GetElementType(items.GetType());
      } else {
        return firstItem.GetType();
      }
    }
  }

}
