/*
 * Computes a CRC-32 of an object graph by walking it with reflection, writing each primitive value
 * as text into an in-memory StreamWriter, then hashing those bytes with Ionic's CRC32. GetCrc
 * builds a new CrcHelper per call, so the visited-object map and the writer belong to one
 * computation. The property list for each type is cached in a static dictionary shared by all
 * threads under a lock. TypeMemberInfo decides which properties are read and in what order, which
 * fixes the byte sequence being hashed.
 */
using System;
using Ionic.Crc;
using System.Collections.Generic;
using System.IO;
using History = System.Collections;
using System.Reflection;
using Assm = System.Reflection;
using FensaFen.Core.Reflection;
using System.Runtime.Serialization;
using System.Linq;

namespace FensaFen.Core.Reflection
{
  /// <summary>
  /// The crc helper.
  /// </summary>
  internal class CrcHelper
  {

    /// <summary>
    /// Shared by every call and thread; GetTypeInformation guards it by locking on the dictionary
    /// itself.
    /// </summary>
    static Dictionary<Type, TypeMemberInfo> _typeMap = new Dictionary<Type, TypeMemberInfo>();

    /// <summary>
    /// The get crc.
    /// </summary>
    /// <param name="objectGraph">
    /// The object graph.
    /// </param>
    /// <returns>
    /// The <see cref="int"/>.
    /// </returns>
    public static int GetCrc(object objectGraph)
    {
      // A null graph returns 0 without hashing anything.
      var retVal = 0;
      if (objectGraph != null)
      {
        retVal = new CrcHelper().CalculateCrc(objectGraph);
      }
      return retVal;
    }

    /// <summary>
    /// Buckets visited complex objects by GetHashCode, with each list holding the objects seen
    /// under that hash, compared by Equals; this stops reference cycles, and an object equal to one
    /// already seen is not written again.
    /// </summary>
    Dictionary<int, List<object>> _processMap;
    private StreamWriter _writer;

    private CrcHelper()
    {
    }

    private int CalculateCrc(object objectGraph)
    {
      // Both fields are reset per computation. Flush must come after the walk, so the buffered
      // text reaches the MemoryStream before it is rewound and hashed.
      _processMap = new Dictionary<int, List<object>>();
      _writer = new StreamWriter(new MemoryStream());
      WriteSingleMember(objectGraph);
      _writer.Flush();

      var memoryStream = _writer.BaseStream;
      memoryStream.Position = 0;
      var crc32 = new CRC32();
      var retVal = crc32.GetCrc32(memoryStream);
      return retVal;
    }

    private void WriteSingleMember(object original)
    {
      // Nulls write nothing, so a null property adds no bytes to the checksum.
      if (original == null)
      {
        return;
      }

      // The primitive test runs before the IEnumerable test, so a type accepted by IsPrimitive is
      // written as a single value even if it is also enumerable.
      if (IsPrimitive(original.GetType()))
      {
        // Writes the value's text form; consecutive values follow each other with no separator.
        _writer.Write(original);
      }
      else
      {
        var original1 = original as History.IEnumerable;
        if (original1 != null)
          WriteCollectionItems(original1);
        else
          WriteComplexObject(original);
      }
    }

    private void WriteComplexObject(object original)
    {
      var originalType = original.GetType();
      List<object> objectMap = null;
      var hash = original.GetHashCode();
      if (_processMap.TryGetValue(hash, out objectMap))
      {
        var processedObj = objectMap.FirstOrDefault(e => e.Equals(original));
        if (processedObj != null) // already crc this object
          return;
      }
      else
      {
        objectMap = new List<object>();
        _processMap.Add(hash, objectMap);
      }

      // The object is recorded before its properties are walked, so any property leading back to
      // it is skipped during the recursion.
      objectMap.Add(original);
      var typeInfo = GetTypeInformation(originalType);

      foreach (var member in typeInfo.MemberList)
      {
        var propInfo = member as PropertyInfo;
        if (propInfo != null)
        {
          var value = propInfo.GetValue(original, null);
          WriteSingleMember(value);
        }
      }
    }

    private void WriteCollectionItems(History.IEnumerable original)
    {
      foreach (var item in original)
      {
        WriteSingleMember(item);
      }
    }

    /// <summary>
    /// Double-checked lookup. Create runs outside the lock, so two threads may each build info for
    /// the same type; the first one added stays cached, and the other thread returns its own
    /// equivalent copy.
    /// </summary>
    private static TypeMemberInfo GetTypeInformation(Type originalType)
    {
      TypeMemberInfo retVal;

      lock (_typeMap)
      {
        if (_typeMap.TryGetValue(originalType, out retVal))
        {
          return retVal;
        }
      }

      retVal = TypeMemberInfo.Create(originalType);

      lock (_typeMap)
      {
        if (!_typeMap.ContainsKey(originalType))
        {
          _typeMap.Add(originalType, retVal);
        }
      }

      return retVal;
    }

    private static bool IsPrimitive(Type memberType)
    {
      if (memberType == typeof(object)) return false;
      var typeInfo = ReflectionFns.GetTypeInfo(memberType);
      return typeInfo.IsPrimitive || typeInfo.IsEnum || TypeFns.IsPredefinedType(memberType);
    }

  }

  internal class TypeMemberInfo
  {
    public static TypeMemberInfo Create(Type originalType)
    {
      var result = new TypeMemberInfo() { Type = originalType };
      result.MemberList = GetMembers(originalType);
      return result;
    }

    private TypeMemberInfo()
    {
    }

    public Type Type { get; private set; }

    public List<Assm::MemberInfo> MemberList { get; private set; }

    /// <summary>
    /// The order returned here is the order in which values are written, so it determines the
    /// checksum.
    /// </summary>
    private static List<MemberInfo> GetMembers(Type originalType) {
      List<MemberInfo> memberList;
      var dataContractAttr = originalType.GetAttribute<DataContractAttribute>(true);
      if (dataContractAttr != null) {
        // Walks the types in the reverse of the order GetSelfAndBaseClasses gives, skipping the
        // first; with DeclaredOnly, each property comes only from the type that declares it, so
        // none appears twice.
        var allTypes = originalType.GetSelfAndBaseClasses().Reverse().Skip(1);
        var bindingFlags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        memberList = new List<MemberInfo>();
        foreach (var type in allTypes) {
          // Keeps readable properties that are settable or enumerable (string excluded) and carry
          // DataMember, sorted by DataMember Order and then by Name.
          var qry = from p in type.GetProperties(bindingFlags).Where(p => (p.CanRead && (p.CanWrite || IsListType(p.PropertyType)))).Cast<MemberInfo>().Where(p => p.GetAttribute<DataMemberAttribute>(true) != null)
                    select new Tuple<MemberInfo, DataMemberAttribute>(p, p.GetAttribute<DataMemberAttribute>(true)) into x
                    orderby x.Item2.Order, x.Item1.Name
                    select x.Item1;
          memberList.AddRange(qry);
        }
      } else {
        // Keeps public readable properties that are settable or enumerable, sorted by Name; when
        // the type itself is a KeyValuePair, its get-only Key and Value are kept too, e.g.
        // KeyValuePair<string,int> gives Key then Value.
        var qry = from p in originalType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy).Where(p => (p.CanRead && (p.CanWrite || IsListType(p.PropertyType) || IsKeyValuePairType(originalType)))).Cast<MemberInfo>()
                  orderby p.Name
                  select p;
        memberList = qry.ToList();
      }
      return memberList;
    }

    private static bool IsKeyValuePairType(Type type)
    {
      return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>);
    }

    private static bool IsListType(Type type)
    {
      // String is an IEnumerable of char but is treated as a scalar here.
      if (type == typeof(String)) return false;
      return typeof(History.IEnumerable).IsAssignableFrom(type);
    }

  }
}
