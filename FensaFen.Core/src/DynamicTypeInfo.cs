using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace FensaFen.Core {
  /// <summary>
  /// Describes a dynamic type: a generated stand-in for an anonymous type (or for a named list of
  /// properties) that can be sent over the wire and rebuilt on the other side by its name,
  /// property names and property types. The type itself is emitted by <see cref="DynamicGenericTypeBuilder"/>.
  /// </summary>
  [DataContract]
  public class DynamicTypeInfo {

    /// <summary>
    /// Returns the info for an anonymous type (or for a dynamic type already generated), creating it on first use.
    /// </summary>
    public static DynamicTypeInfo FindOrCreate(Type type) {
      if (type == null) throw new ArgumentNullException("type");
      lock (__lock) {
        DynamicTypeInfo info;
        if (__typeMap.TryGetValue(type, out info)) return info;
        if (IsDynamicType(type)) {
          info = FindByDynamicTypeName(type.Name);
          if (info != null) return info;
        }
        var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        info = FindOrCreate(props.Select(p => p.Name), props.Select(p => p.PropertyType), type);
        __typeMap[type] = info;
        return info;
      }
    }

    /// <summary>
    /// Returns the info for a dynamic type with these property names and types, creating it on first use.
    /// </summary>
    public static DynamicTypeInfo FindOrCreate(IEnumerable<string> propertyNames, IEnumerable<Type> propertyTypes) {
      return FindOrCreate(propertyNames, propertyTypes, null);
    }

    private static DynamicTypeInfo FindOrCreate(IEnumerable<string> propertyNames, IEnumerable<Type> propertyTypes, Type originalType) {
      var names = propertyNames.ToList();
      var types = propertyTypes.ToList();
      var dynamicTypeName = BuildDynamicTypeName(names, types);
      lock (__lock) {
        DynamicTypeInfo info;
        if (__nameMap.TryGetValue(dynamicTypeName, out info)) return info;
        info = new DynamicTypeInfo {
          DynamicTypeName = dynamicTypeName,
          TypeName = originalType == null ? dynamicTypeName : originalType.Name,
          PropertyNames = names,
          PropertyTypeNames = types.Select(t => t.AssemblyQualifiedName).ToList(),
          _propertyTypes = types,
          OriginalType = originalType ?? typeof(object)
        };
        __nameMap[dynamicTypeName] = info;
        return info;
      }
    }

    /// <summary>
    /// Returns the info registered under this dynamic type name, or null.
    /// </summary>
    public static DynamicTypeInfo FindByDynamicTypeName(string dynamicTypeName) {
      if (dynamicTypeName == null) return null;
      lock (__lock) {
        DynamicTypeInfo info;
        return __nameMap.TryGetValue(dynamicTypeName, out info) ? info : null;
      }
    }

    /// <summary>
    /// Whether the type was generated for a <see cref="DynamicTypeInfo"/>.
    /// </summary>
    public static bool IsDynamicType(Type type) {
      return type != null && type != typeof(DynamicTypeBase) && typeof(DynamicTypeBase).IsAssignableFrom(type);
    }

    /// <summary>
    /// Whether generated assemblies are saved to disk (in <see cref="DynamicTypeFileDirectory"/>).
    /// </summary>
    public static bool DynamicTypeShouldSaveDefault { get; set; }

    [DataMember]
    public string DynamicTypeName { get; set; }

    [DataMember]
    public string TypeName { get; set; }

    [DataMember]
    public List<string> PropertyNames { get; set; }

    [DataMember]
    public List<string> PropertyTypeNames { get; set; }

    /// <summary>
    /// The anonymous type this info was made for; null when it was read from the wire.
    /// </summary>
    public Type OriginalType { get; private set; }

    public IList<Type> PropertyTypes {
      get { return _propertyTypes ?? (_propertyTypes = PropertyTypeNames.Select(n => Type.GetType(n, true)).ToList()); }
    }

    public bool DynamicTypeShouldSave {
      get { return DynamicTypeShouldSaveDefault; }
    }

    public string DynamicTypeFileDirectory { get; set; }

    /// <summary>
    /// The generated type, emitted on first use. A info read from the wire registers itself here.
    /// </summary>
    public Type DynamicType {
      get {
        lock (__lock) {
          if (_dynamicType == null) {
            _dynamicType = DynamicGenericTypeBuilder.CreateType(this);
            if (!__nameMap.ContainsKey(DynamicTypeName)) __nameMap[DynamicTypeName] = this;
            __typeMap[_dynamicType] = this;
          }
          return _dynamicType;
        }
      }
    }

    public IList<PropertyInfo> Properties {
      get { return PropertyNames.Select(n => DynamicType.GetProperty(n)).ToList(); }
    }

    public ConstructorInfo DynamicConstructor {
      get { return DynamicType.GetConstructor(PropertyTypes.ToArray()); }
    }

    public ConstructorInfo DynamicEmptyConstructor {
      get { return DynamicType.GetConstructor(Type.EmptyTypes); }
    }

    // Same names and types give the same name on every machine, so both ends of the wire agree.
    private static string BuildDynamicTypeName(IList<string> names, IList<Type> types) {
      var text = string.Join(";", names.Select((n, i) => n + ":" + types[i].FullName));
      uint hash = 2166136261;
      foreach (var b in Encoding.UTF8.GetBytes(text)) {
        hash = (hash ^ b) * 16777619;
      }
      return "DynamicType" + names.Count + "_" + hash.ToString("X8");
    }

    private Type _dynamicType;
    private IList<Type> _propertyTypes;
    private static readonly object __lock = new object();
    private static readonly Dictionary<string, DynamicTypeInfo> __nameMap = new Dictionary<string, DynamicTypeInfo>();
    private static readonly Dictionary<Type, DynamicTypeInfo> __typeMap = new Dictionary<Type, DynamicTypeInfo>();
  }
}
