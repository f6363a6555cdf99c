using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Reflection.Emit;

namespace FensaFen.Core {
  /// <summary>
  /// Static class that provides some useful anonymous type converters.
  /// </summary>
  public static class DynamicTypeConverter {

    /// <summary>
    /// Convert an anonymous type to a dynamic type.
    /// </summary>
    /// <param name="anonObject">The anonymous type to be converted.</param>
    /// <returns>The converted anonymous type as a dynamic type.</returns>
    public static Object Convert(Object anonObject) {
      // Null in gives null out.
      if (anonObject == null) return null;
      var anonymousType = anonObject.GetType();
      if (!AnonymousFns.IsAnonymousType(anonymousType))
        throw new Exception("Argument must be an object of anonymous type");
      var info = new DynamicTypeInfo(anonymousType);
      var values = AnonymousFns.Deconstruct(anonObject, true);
      // The deconstructed values become constructor arguments, so their order must match the
      // dynamic type's parameter order.
      var dynamicInstance = AnonymousFns.Construct(info.DynamicType, values);
      return dynamicInstance;
    }

    /// <summary>
    /// Convert an IEnumerable of anonymous types to an IEnumerable of dynamic types.
    /// </summary>
    /// <remarks>
    /// All objects in the IEnumerable must be anonymous types of the same type.
    /// </remarks>
    /// <param name="anonObjects">The IEnumerable of anonymous types to be converted.</param>
    /// <returns>The converted IEnumerable of anonymous types.</returns>
    public static IEnumerable Convert(IEnumerable anonObjects) {
      // The item type comes from the first element only; the remaining items are not checked here.
      var anonymousType = GetItemType(anonObjects);
      if (anonymousType == null) return null;
      if (!AnonymousFns.IsAnonymousType(anonymousType))
        throw new Exception("Argument must be an IEnumerable of anonymous types");
      var info = new DynamicTypeInfo(anonymousType);
      var valueSets = AnonymousFns.DeconstructMany(anonObjects, true, anonymousType);
      var dynamicInstances = AnonymousFns.ConstructMany(info.DynamicType, valueSets);
      // The result is a generic List of the dynamic type, filled eagerly, not a lazy sequence.
      var dynamicList = TypeFns.MakeGenericList(info.DynamicType);
      dynamicInstances.ForEach(o => dynamicList.Add(o));
      return dynamicList;
    }

    private static Type GetItemType(IEnumerable items) {
      if (items == null) return null;
      var first = items.Cast<Object>().FirstOrDefault();
      // If the sequence is empty or its first item is null, the type falls back to the collection
      // type's element type.
      if (first == null) return TypeFns.GetElementType(items.GetType());
      var anonymousType = first.GetType();
      return anonymousType;
    }
  }
}
