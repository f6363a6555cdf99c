using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using T = System.Type;

namespace FensaFen.Core {
  /// <summary>
  /// Factory that callers use to get an ITypeWrapper without naming TypeWrapperSL.
  /// </summary>
  internal static class WrapperFns {
    public static ITypeWrapper CreateTypeWrapper(Type type) {
      return new TypeWrapperSL(type);
    }
  }
  /// <summary>
  /// Only IsNull and AssemblyQualifiedName are data members, so the receiving side rebuilds Type
  /// from the name when it is first read.
  /// </summary>
  [DataContract]
  public class TypeWrapperSL : ITypeWrapper {
    #region static fields

    private static Dictionary<string,string> __systemAssemblyMapping;
    private static Dictionary<string, string[]> __userAssemblyMapping;
    /// <summary>
    /// Guards __typeMap and every write to __userAssemblyMapping.
    /// </summary>
    private static object __lock;
    /// <summary>
    /// Keyed by wrapper, but Equals and GetHashCode use only AssemblyQualifiedName, so this works
    /// as a cache by name across wrapper instances.
    /// </summary>
    private static Dictionary<TypeWrapperSL, Type> __typeMap;

    #region static initializer

    static TypeWrapperSL() {
      __systemAssemblyMapping = new Dictionary<string, string>();
      __userAssemblyMapping = new Dictionary<string, string[]>();
      __lock = new object();
      __typeMap = new Dictionary<TypeWrapperSL, Type>();
      // The trailing ", " limits the match to the assembly part: "Foo.Bar, FensaFen.EntityModel,
      // Version=..." becomes "Foo.Bar, FensaFen.EntityModel.SL, Version=...".
      __systemAssemblyMapping.Add("FensaFen.EntityModel, ", "FensaFen.EntityModel.SL, ");
    }

    #endregion

    #endregion

    private Type _type;

    public TypeWrapperSL(Type type) {
      Type = type;
    }

    #region Protected ITypeWrapper impl

    public Type Type {
      get { return Restore(); }
      set { Initialize(value); }
    }

    #endregion

    #region Public DataMembers

    [DataMember]
    public bool IsNull { get; set; }

    [DataMember]
    public string AssemblyQualifiedName { get; set; }

    #endregion

    #region private & protected methods

    /// <summary>
    /// For a null type AssemblyQualifiedName is left as it was; only IsNull records the null.
    /// </summary>
    private void Initialize(Type type) {
      _type = type;
      IsNull = type == null;
      if (IsNull) return;
      AssemblyQualifiedName = type.AssemblyQualifiedName;
    }

    /// <summary>
    /// Looks in the instance field first, then the shared map, then resolves. Two threads can both
    /// reach FindType; the indexer assignment overwrites, so a second result does not throw on a
    /// duplicate key.
    /// </summary>
    private Type Restore() {
      if (IsNull) return null;
      if (_type != null) return _type;
      lock (__lock) {
        if (__typeMap.TryGetValue(this, out _type)) {
          return _type;
        }
      }
      // do outside of lock rather than inside to avoid deadlock.
      _type = FindType();
      lock(__lock) {
        __typeMap[this] = _type;
      }
      return _type;
    }

    /// <summary>
    /// Swallows load failures so each strategy in FindType can fall through to the next.
    /// </summary>
    [DebuggerNonUserCode]
    static Type GetType(string name) {
      try {
        return Type.GetType(name);
      } catch {
        return null;
      }
    }

    /// <summary>
    /// The order matters: exact name, then mapped names, then a search by full type name that also
    /// adds a mapping for later calls. Throws if all three fail.
    /// </summary>
    private Type FindType() {
      Type type = null;
      // First try simple case where there is no name change
      type = GetType(AssemblyQualifiedName);
      if (type != null) return type;

      // Next simply replace by Map
      type = GetTypeUsingMap();
      if (type != null) return type;

      // If not found then try to find by matching just the full names where the client DF file is postfixed 
      // by .Wpf or .Silverlight
      // also checks assembly version numbers to be the same.

      type = GetTypeByMatchingFullTypeNames();
      if (type != null) return type;

      var errMsg = "Unable to locate type: " + AssemblyQualifiedName;
      errMsg += ". Check that the assembly holding this type is available in the XAP.";
      errMsg += " Also check that both your assemblies and DevForce assemblies have the expected version number on both client and server.";
      throw new Exception(errMsg);
    }

    /// <summary>
    /// System replacements always apply first. Each user flavor is then tried in order, skipping
    /// candidates equal to the original name, which has already failed. Falls back to the name with
    /// only system replacements.
    /// </summary>
    private Type GetTypeUsingMap() {
      var baseName = AssemblyQualifiedName;
      __systemAssemblyMapping.ForEach(p => baseName = baseName.Replace(p.Key, p.Value));
      KeyValuePair<string, string[]>[] userMappings;
      lock (__lock) {
        userMappings = __userAssemblyMapping.ToArray();
      }
      var type =
        (from p in userMappings
          from v in p.Value
          let baseName2 = baseName.Replace(p.Key, v)
          where !AssemblyQualifiedName.Equals(baseName2, StringComparison.OrdinalIgnoreCase)
          select GetType(baseName2))
        .FirstOrDefault(t => t != null);
      return type ?? GetType(baseName);
    }


    // e.g.: typename = "Foo.Customer, Northwind.Entity.Wpf, Version=60182.0.0.0, Culture=Neutral, PublicKeyToken=null"
    private Type GetTypeByMatchingFullTypeNames() {

      // For "Foo.Customer, Northwind.Entity.Wpf, Version=60182.0.0.0, ..." the first piece is
      // "Foo.Customer". The rest is rejoined and trimmed into the key "Northwind.Entity.Wpf,
      // Version=60182.0.0.0, ...", which GetTypeUsingMap later replaces with the local assembly's
      // FullName.
      var aqn = AssemblyQualifiedName.Split(new[] {','});

      var fullTypeName = aqn.FirstOrDefault();
      string assemblyKey = string.Join(",",aqn.Skip(1).ToArray()).Trim();

      // Try to discover the assembly that has the same full type name
      var actualAssembly = GetMatchingAssembly(fullTypeName);

      Type type = null;
      if (actualAssembly != null) {
        // By adding this mapping our search space should decrease next time around
        // This next bit of code addresses the condition where a specific "flavor" is namespace has already 
        // been added to this map.
        lock (__lock) {
          string[] flavors;
          // A key can collect several local assembly names; each is appended once, and the array
          // is replaced rather than mutated.
          if (!__userAssemblyMapping.TryGetValue(assemblyKey, out flavors)) {
            __userAssemblyMapping.Add(assemblyKey, new string[] { actualAssembly.FullName });
          } else {
            if (!flavors.Contains(actualAssembly.FullName)) {
              var flavor = flavors.Concat(new string[] { actualAssembly.FullName }).ToArray();
              __userAssemblyMapping[assemblyKey] = flavor;
            }
          }
        }
        type = GetTypeUsingMap();
      }
      return type;
    }

    private Assembly GetMatchingAssembly(string fullTypeName) {
      // Ordinal match on FullName across FensaFenConfig.GetAllTypes(); the first matching type
      // decides the assembly.
      var type = FensaFenConfig.GetAllTypes().FirstOrDefault(t => t.FullName.Equals(fullTypeName));
      if (type != null)
        return type.Assembly;
      else
        return null;
    }

    /// <summary>
    /// Identity rests only on AssemblyQualifiedName, which is what lets __typeMap hit across
    /// instances.
    /// </summary>
    public override bool Equals(object obj) {
      if (this == obj) return true;

      var oTW = obj as TypeWrapperSL;
      if (oTW == null) return false;

      return AssemblyQualifiedName.Equals(oTW.AssemblyQualifiedName);
    }

    public override int GetHashCode() {
      return AssemblyQualifiedName.GetHashCode();
    }

    #endregion

  }

} // namespace FensaFen.Core
