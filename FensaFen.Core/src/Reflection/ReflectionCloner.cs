namespace FensaFen.Core.Reflection {
  using System;
  using System.Collections;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Linq;
  using System.Linq.Expressions;
  using System.Reflection;
  using System.Runtime.CompilerServices;
  using System.Runtime.Serialization;

  /// <summary>
  /// ReflectionCloner is a utilty class that allows a caller to create a deep clone of 
  /// an object.
  /// </summary>
  /// <remarks>
  /// Properties of the object that are readonly are ignored unless the underlying
  /// object itself provides an OnCloned implementation and does its own cloning 
  /// in conjunction with this cloner.
  /// 
  /// The algorighm is to create a new instance of the specified type and then
  /// iterate over all of the properties (public and non-public) and all of 
  /// the fields. All properties and fields without Ignore attributes are
  /// assigned new values in the clone.
  /// 
  /// Collections are separatly cloned and then set into the appropriate
  /// field or property.
  /// 
  /// The clone attributes and methods are used to determine the proper
  /// behavior for members based on name or OnSerializing, OnSerialized, OnDeserializing
  /// and OnDeserialized methods.
  /// 
  /// The serialization and deserialization methods on the object are emulated 
  /// by this cloner.  
  /// </remarks>
  public class ReflectionCloner {

    /// <summary>
    /// Creates a dep clone of a given object.
    /// </summary>
    /// <typeparam name="T">The type to which to cast the return value.</typeparam>
    /// <param name="objectGraph">The item to clone.</param>
    /// <returns>A new instance of this item created a deep clone from the original.</returns>
    public static T DeepClone<T>(T objectGraph) {

      // The cast to Object lets null be tested for an unconstrained T; a null input returns
      // default(T) without creating a cloner.
      if ((Object)objectGraph == null) return default(T);
      // A fresh cloner per call keeps the map of already-cloned objects local to one graph, while
      // the type cache is static and shared.
      var cloner = new ReflectionCloner();
      return (T)cloner.DeepCloneSingleMember(objectGraph);
    }

    /// <summary>
    /// Creates a dep clone of a given object.
    /// </summary>
    /// <param name="objectGraph">The item to clone.</param>
    /// <returns>A new instance of this item created a deep clone from the original.</returns>
    public static Object DeepClone(Object objectGraph) {
      if (objectGraph == null) return null;
      var cloner = new ReflectionCloner();
      return cloner.DeepCloneSingleMember(objectGraph);
    }

    /// <summary>
    /// Clears the cloned type information cache.
    /// </summary>
    public void ClearCache() {
      // _typeMap is static, so this clears the cache for every cloner, though the method is an
      // instance method.
      _typeMap.Clear();
    }

    ReflectionCloner() {
      // Keyed by the original's identity hash code; each bucket holds all originals with that hash, so
      // distinct objects that collide are still told apart by reference.
      _clonedMap = new Dictionary<int, List<Pair>>();
      _streamingContext = new StreamingContext(StreamingContextStates.Clone);
    }

    Object DeepCloneSingleMember(Object original) {
      if (original == null) return null;
      var aType = original.GetType();
      // Primitives, enums and predefined types are returned as is, not copied.
      if (IsPrimitive(aType)) return original;
      // Arrays are tested first because they also implement IList; IList and IDictionary come
      // before the general IEnumerable, which is treated as a set.
      if (original is Array) {
        return DeepCloneArray(original as Array, aType);
      } else if (original is IList) {
        return DeepCloneList(original as IList, aType);
      } else if (original is IDictionary) {
        return DeepCloneDictionary(original as IDictionary, aType);
      } else if (original is IEnumerable) {
        return DeepCloneSet(original as IEnumerable, aType);
      } else {
        return DeepCloneComplexObject(original);
      }
    }

    Object DeepCloneComplexObject(Object original) {
      var originalType = original.GetType();

      Object clone = null;
      List<Pair> list;

      // Objects are matched by reference, so two distinct originals that are equal each get their
      // own clone.
      var originalHash = RuntimeHelpers.GetHashCode(original);
      if (_clonedMap.TryGetValue(originalHash, out list)) {
        var p = (from e in list
                 where Object.ReferenceEquals(e.original, original)
                 select e).FirstOrDefault();
        // A Pair default has a null clone, so no match falls through and a new clone is made.
        if (p.clone != null) return p.clone;
      } else {
        list = new List<Pair>();
        _clonedMap.Add(originalHash, list);
      }

      TypeCloneInfo info = GetTypeInformation(originalType);
      clone = info.CreateInstance();
      // The pair is recorded before members are copied, so a cycle back to this object finds the
      // partly built clone instead of recursing without end.
      list.Add(new Pair { original = original, clone = clone });

      // The serializing callback runs on the original and the deserializing one on the clone, both
      // before any member is copied, in the order a serialize-then-deserialize pass would use.
      if (info.OnSerializing != null) {
        info.OnSerializing(original, _streamingContext);
      }
      if (info.OnDeserializing != null) {
        info.OnDeserializing(clone, _streamingContext);
      }
      foreach (MemberInfo pi in info.MemberList) {

        { // member value type Property?
          var prop = pi as PropertyInfo;
          if (prop != null) {
            var propVal = prop.GetValue(original, null);
            if (propVal != null) {
              // A value is copied by reference if either the declared or the runtime type is
              // primitive; this covers strings and boxed values behind Object members.
              if (IsPrimitive(prop.PropertyType) || IsPrimitive(propVal.GetType())) {
                prop.SetValue(clone, propVal, null);
              } else if (propVal is IEnumerable) {
                SetCollectionValue(clone, pi, propVal as IEnumerable);
              } else {
                // Non-collection values go to DeepCloneComplexObject directly, skipping the
                // dispatch in DeepCloneSingleMember.
                prop.SetValue(clone, DeepCloneComplexObject(propVal), null);
              }
            }
            continue;
          }
        }

        { // member value type Field?
          var fld = pi as FieldInfo;
          if (fld != null) {
            var fldVal = fld.GetValue(original);
            if (fldVal != null) {
              if (IsPrimitive(fld.FieldType) || IsPrimitive(fldVal.GetType())) {
                fld.SetValue(clone, fldVal);
              } else if (fldVal is IEnumerable) {
                SetCollectionValue(clone, pi, fldVal as IEnumerable);
              } else {
                fld.SetValue(clone, DeepCloneComplexObject(fldVal));
              }
            }
          }
        }

      }


      // The serialized callbacks run only after every member is copied, so OnDeserialized sees a
      // fully populated clone.
      if (info.OnSerialized != null) {
        info.OnSerialized(original, _streamingContext);
      }
      if (info.OnDeserialized != null) {
        info.OnDeserialized(clone, _streamingContext);
      }
      return clone;
    }

    void SetCollectionValue(Object clone, MemberInfo mi, IEnumerable originalValue) {

      var prop = mi as PropertyInfo;
      var fld = mi as FieldInfo;

      // A writable property, or any field, gets a new collection; a property without a setter
      // falls to the last branch.
      if (prop != null && prop.CanWrite) {
        if (prop.PropertyType.IsArray) {
          prop.SetValue(clone, DeepCloneArray(originalValue as Array, prop.PropertyType), null);
        } else if (originalValue is IList) {
          prop.SetValue(clone, DeepCloneList(originalValue as IList, prop.PropertyType), null);
        } else if (originalValue is IDictionary) {
          prop.SetValue(clone, DeepCloneDictionary(originalValue as IDictionary, prop.PropertyType), null);
        } else {
          prop.SetValue(clone, DeepCloneSet(originalValue, prop.PropertyType), null);
        }
      } else if (fld != null) {
        if (fld.FieldType.IsArray) {
          fld.SetValue(clone, DeepCloneArray(originalValue as Array, fld.FieldType));
        } else if (originalValue is IList) {
          fld.SetValue(clone, DeepCloneList(originalValue as IList, fld.FieldType));
        } else if (originalValue is IDictionary) {
          fld.SetValue(clone, DeepCloneDictionary(originalValue as IDictionary, fld.FieldType));
        } else {
          fld.SetValue(clone, DeepCloneSet(originalValue, fld.FieldType));
        }
      } else {
        // Items are added into the collection the clone already holds, which is usually one its
        // constructor created. If that value is null, the Items helpers differ: the list helper
        // returns, and the others throw.
        var cloneValue = prop.GetValue(clone, null);
        if (originalValue is IList) {
          DeepCloneListItems(originalValue as IList, cloneValue as IList);
        } else if (originalValue is IDictionary) {
          DeepCloneDictionaryItems(originalValue as IDictionary, cloneValue as IDictionary);
        } else {
          DeepCloneSetItems(originalValue, cloneValue as IEnumerable);
        }
      }
    }

    IList DeepCloneList(IList original, Type propertyType) {

      IList clonedList; // will be set 1 of 2 ways;
      // An interface or Object declared type cannot be created, so a List<> of the original's item
      // type is made instead.
      if (propertyType.GetTypeInfo().IsInterface || propertyType == typeof(Object)) {
        var iType = original.GetListItemType();
        var listType = typeof(List<>).MakeGenericType(iType);
        clonedList = Activator.CreateInstance(listType) as IList;
      } else {
        // A concrete declared type needs a public parameterless constructor.
        clonedList = Activator.CreateInstance(propertyType) as IList;
      }
      DeepCloneListItems(original, clonedList);
      return clonedList;
    }

    void DeepCloneListItems(IList original, IList clone) {
      if (clone == null) return;
      foreach (var item in original) {
        var clonedItem = DeepCloneSingleMember(item);
        clone.Add(clonedItem);
      }
    }

    IDictionary DeepCloneDictionary(IDictionary original, Type propertyType) {

      IDictionary clonedList; // will be set 1 of 2 ways;
      var itypes = propertyType.GetGenericArguments();
      Type actualType;
      // A generic interface with two arguments is rebuilt as Dictionary<,>; other interfaces and
      // Object use the original's runtime type.
      if (itypes.Count() == 2 && propertyType.GetTypeInfo().IsInterface) {
        actualType = typeof(Dictionary<,>).MakeGenericType(itypes);
      } else if (propertyType.GetTypeInfo().IsInterface || propertyType == typeof(Object)) {
        actualType = original.GetType();
      } else {
        actualType = propertyType;
      }
      clonedList = Activator.CreateInstance(actualType) as IDictionary;

      DeepCloneDictionaryItems(original, clonedList);
      return clonedList;
    }

    void DeepCloneDictionaryItems(IDictionary original, IDictionary clone) {
      foreach (DictionaryEntry item in original) {
        var clonedKey = DeepCloneSingleMember(item.Key);
        var clonedValue = DeepCloneSingleMember(item.Value);
        // Add throws on a duplicate key, which can happen when two distinct keys clone to equal
        // values.
        clone.Add(clonedKey, clonedValue);
      }
    }

    IEnumerable DeepCloneSet(IEnumerable original, Type propertyType) {

      // The set is recreated from the original's runtime type, not the declared type, so
      // interface-typed members work; that type needs a public parameterless constructor.
      IEnumerable clonedSet = Activator.CreateInstance(original.GetType()) as IEnumerable;
      DeepCloneSetItems(original, clonedSet);
      return clonedSet;
    }

    void DeepCloneSetItems(IEnumerable original, IEnumerable clone) {

      // GetMethod throws AmbiguousMatchException when the type has more than one public Add
      // overload.
      var mi = original.GetType().GetMethod("Add");
      if (mi == null) {
        throw new NotSupportedException("Cloning requires that type '" + original.GetType().Name + "' have an Add method.");
      }
      foreach (var item in original) {
        var clonedItem = DeepCloneSingleMember(item);
        mi.Invoke(clone, new Object[] { clonedItem });
      }
    }

    Array DeepCloneArray(Array original, Type propertyType) {
      // The element type comes from the declared type, so an array declared as Object has no
      // element type and fails here.
      var theElementType = propertyType.GetElementType();
      var clone = Array.CreateInstance(theElementType, original.Length);
      DeepCloneArrayItems(original, clone, theElementType);
      return clone;
    }

    void DeepCloneArrayItems(Array original, Array clone, Type elementType) {

      // Primitive elements are copied in one block, since they need no deep copy.
      if (IsPrimitive(elementType)) {
        Array.Copy(original, clone, original.Length);
      } else {
        for (var i = 0; i < original.Length; i++) {
          var item = original.GetValue(i);
          var clonedItem = DeepCloneSingleMember(item);
          clone.SetValue(clonedItem, i);
        }
      }
    }

    static TypeCloneInfo GetTypeInformation(Type originalType) {
      TypeCloneInfo info;

      // The lock covers only lookup and insert; two threads may both build info for a type, and
      // the first one stored wins.
      lock (_typeMap) {
        if (_typeMap.TryGetValue(originalType, out info)) {
          return info;
        }
      }

      info = TypeCloneInfo.Create(originalType);
      lock (_typeMap) {
        if (!_typeMap.ContainsKey(originalType)) {
          _typeMap.Add(originalType, info);
        }
      }
      return info;


    }
    static Boolean IsPrimitive(Type memberType) {
      // assume that most objects will either CloneObject members or Serializable members
      if (memberType == typeof(object)) return false;

      var ti = memberType.GetTypeInfo();
      return ti.IsPrimitive || ti.IsEnum || TypeFns.IsPredefinedType(memberType);
    }

    Dictionary<Int32, List<Pair>> _clonedMap;
    StreamingContext _streamingContext;
    static Dictionary<Type, TypeCloneInfo> _typeMap = new Dictionary<Type, TypeCloneInfo>();

    struct Pair {
      public Object original;
      public Object clone;
    }

  }

}
