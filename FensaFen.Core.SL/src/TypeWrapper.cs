using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.Core {
  /// <summary>
  /// Wrapper that allows a <see cref="System.Type"/> instance to be serialized.
  /// </summary>
  /// <remarks>
  /// A TypeWrapper instance can be created for any <see cref="System.Type"/> instance. In addition
  /// this class performs a number of functions that are intended to preserver the "type identity" of
  /// an instance, even if it is serialized and sent to either a server or another AppDomian. Preserving
  /// type identity is a separate issue from ensring that an instance sucessfully round trips a wire, 
  /// which should always anyway be the case.
  /// <para>
  /// To have its type identity preserved an Instance should be wrapped in TypeWrapper instance prior to 
  /// being sent accross any boundary. TypeWrappers can be created in advance so that they can cached for
  /// performance, but should be created only after it is known that a <see cref="System.Type"/> instance will
  /// need to be serialized. 
  /// </para>
  /// In most cases type identity not being maintained across a boundary is either a feature - i.e you don't 
  /// care if the type of ,say, a struct has been modified in someway after being recieved.  - or when the instance type is determined by its root type. 
  /// Entities almost never need to be wrapped as they are always transformed
  /// into string Xml as a part of the serialization process, but values that are not either lists or instances of entities will not
  /// pass through an Entity Xml serializer. 
  /// </remarks>
  [DataContract]
  public class TypeWrapper : ITypeWrapper {

    private Type _type;
    private static object __lock = new object();
    private static object __lock2 = new object();
    private static Dictionary<TypeWrapper, Type> __typeMap = new Dictionary<TypeWrapper,Type>();
    private static Dictionary<Type, TypeWrapper> __typeWrapperMap = new Dictionary<Type, TypeWrapper>();

    // maps system assemblies to their server peers.
    private static Dictionary<String, String> __systemAssemblyMapping = new Dictionary<String,String>();

    // maps user assemblies to their peers
    private static Dictionary<String, String[]> __userAssemblyMapping = new Dictionary<String,String[]>();

    static TypeWrapper(){
      __systemAssemblyMapping.Add("FensaFen.EntityModel, ", "FensaFen.EntityModel.SL, ");
    }

    /// <summary>
    /// Retrieve a TypeWrapper instance for a specific <see cref="System.Type"/>.
    /// </summary>
    /// <param name="type"></param>
    /// <returns>A TypeWrapper instance.</returns>
    public static TypeWrapper GetTypeWrapper(System.Type type) {

      TypeWrapper result;
      // A null type is cached under typeof(void) because the dictionary key cannot be null; the
      // wrapper built for it still holds null and reports IsNull.
      var wrapperType = type ?? typeof(void);   // ensure that we don't pass null to a generic dictionary
      lock (__typeWrapperMap) {
        if (!__typeWrapperMap.TryGetValue(wrapperType, out result)) {
          result = new TypeWrapper(type);
          __typeWrapperMap[wrapperType] = result;
        }
      }
      return result;
    }

    /// <summary>
    /// Create a new <see cref="TypeWrapper"/> instance for a specific <see cref="System.Type"/>
    /// </summary>
    /// <param name="type"></param>
    public TypeWrapper(Type type) {
      // Goes through the private setter so IsNull and AssemblyQualifiedName are filled in at
      // construction; only those two members are data members.
      Type = type;
    }

    /// <summary>
    /// The <see cref="Type"/> that has been wrapped.  Retrieving this value may involve a mapping operation
    /// that will return a different wrapped <see cref="Type"/> based on <see cref="System.AppDomain"/> or <see cref="AssemblyName"/>.
    /// </summary>
    public Type Type { 
      get { return Restore(); }
      set { Initialize(value); }
    }

    /// <summary>
    /// Indicates if the wrapped <see cref="Type"/> is null.
    /// </summary>
    [DataMember]
    public bool IsNull { get; internal set; }

    /// <summary>
    /// The wrapped <see cref="Type.AssemblyQualifiedName"/> value.
    /// </summary>
    [DataMember]
    public String AssemblyQualifiedName { get; internal set; }

    private void Initialize(Type type) {
      _type = type;
      // For a null type AssemblyQualifiedName stays null, so Equals and GetHashCode on such a
      // wrapper depend on that null name.
      IsNull = type == null;
      if (IsNull) { return; }
      AssemblyQualifiedName = type.AssemblyQualifiedName;
    }

    // Gets run on the client as well as on the server.
    private Type Restore() {
      
      if (IsNull) { return null; }
      // After deserialization _type is null, so the type is looked up again from
      // AssemblyQualifiedName and then kept in _type.
      if (_type != null) { return _type; }
      lock (__lock2) {
        // The shared map is keyed by wrapper equality, that is by AssemblyQualifiedName, so
        // separate deserialized copies of one name reuse one lookup.
        if (__typeMap.TryGetValue(this, out _type)) { return _type; }
      }
      
      // The search runs outside the lock, so two threads may both search for one name; the second
      // write to the map just overwrites the first with the same result.
      _type = FindType();
      
      lock (__lock2) {
        __typeMap[this] = _type;
      }
      return _type;
    }
    
    [DebuggerNonUserCode]
    private static Type GetType(String name) {
      // Any failure to resolve the name, including a thrown exception, becomes null so FindType
      // can try its next strategy.
      try {
        return System.Type.GetType(name);
      } catch {
        return null;
      }
    }

    private Type FindType() {

      // attempts to avoid registering modified versions of assemblies
      Type result = null;
      // At design time an exact name lookup is skipped and matching starts from the loaded types
      // by full name.
      if (FensaFenConfig.DesignTimeExecution) {
        result = GetTypeByMatchingFullTypeNames();
      } else {
        result = GetType(AssemblyQualifiedName);
      }
      if (result != null) { return result; }

      // Search order: exact name, then assembly-name mapping, then full type name across all known
      // types; if every step fails an exception is thrown.
      result = GetTypeUsingMap();
      if (result != null) { return result; }

      result = GetTypeByMatchingFullTypeNames();
      if (result != null) { return result; }

      String msg = "Unable to locate type: " + AssemblyQualifiedName;
      msg += ". Check that the assembly holding this type is available in the XAP.";
      msg += " Also check that both your assemblies and DevForce assemblies have the expected version number on both client and server.";
      throw new Exception(msg);
    }

    private Type GetTypeUsingMap() {
      var baseName = AssemblyQualifiedName;
      // System assembly prefixes are swapped first, so user mappings are applied to the already
      // mapped name.
      __systemAssemblyMapping.ForEach(p => baseName = baseName.Replace(p.Key, p.Value));
      KeyValuePair<String, String[]>[] userMappings;
      lock (__lock) {
        userMappings = __userAssemblyMapping.ToArray();
      }
      var type = userMappings.SelectMany(p =>
        p.Value.Select(v => {
          var peerName = baseName.Replace(p.Key, v);
          // A peer name that equals the original name, ignoring case, is skipped because the exact
          // lookup has already been tried.
          if (AssemblyQualifiedName.Equals(peerName, StringComparison.OrdinalIgnoreCase)) { return null; }
          return GetType(peerName);
        }).Where(t => t != null)
      ).FirstOrDefault();

      // With no user-mapped match, falls back to the name with only the system mappings applied.
      return type ?? GetType(baseName);
    }

    private Type GetTypeByMatchingFullTypeNames() {

      var parts = AssemblyQualifiedName.Split(new char[] { ',' });
      var fullTypeName = parts.FirstOrDefault();
      var asmName = String.Join(",", (parts.Skip(1)).ToArray()).Trim();
      Type type = GetMatchByName(fullTypeName);
      Type result = null;
      if (type != null) {
        // record the mapping
        var assemblyName = type.Assembly;
        // The mapping found here is recorded so later lookups for types from the same assembly can
        // go through GetTypeUsingMap instead of scanning every type.
        lock (__lock) { // must wrap because this will be evaluated inside of GetTypeUsingMap if it really needs updating
          String[] currentNames;
          if (!__userAssemblyMapping.TryGetValue(asmName, out currentNames)) {
            __userAssemblyMapping.Add(asmName, new String[] { assemblyName.FullName });
          } else {
            if (!currentNames.Contains(assemblyName.FullName)) {
              // The array is replaced, not changed in place, so readers holding the old array
              // never see it change.
              var newList = (currentNames.Concat(new String[] { assemblyName.FullName })).ToArray();
              __userAssemblyMapping[asmName] = newList;
            }
          }
        }
        // The map is tried first so the result comes from the same resolution path as later
        // lookups; the matched type is used only when that fails.
        result = GetTypeUsingMap();
        if (result == null) {
          result = type;
        }
      }
      return result;

    }

    private Type GetMatchByName(String fullTypeName) {
      // The first type whose full name matches is taken; if several loaded assemblies define the
      // name, the others are ignored.
      var type = FensaFenConfig.GetAllTypes().Where(t => t.FullName.Equals(fullTypeName)).FirstOrDefault();
      return type;
    }

    /// <summary>
    /// Returns true if another <see cref="TypeWrapper"/> refers to the same <see cref="AssemblyQualifiedName"/>
    /// as this instance.
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(Object obj) {
      if (this == obj) { return true; }
      var other = obj as TypeWrapper;
      if (other == null) { return false; }
      // Equality uses only the assembly-qualified name, and the comparison is ordinal and
      // case-sensitive.
      return AssemblyQualifiedName.Equals(other.AssemblyQualifiedName);
    }

    /// <summary>
    /// Returns a hashcode based on the hash code of the <see cref="AssemblyQualifiedName"/>
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode() {
      return AssemblyQualifiedName.GetHashCode();
    }


  }


}
