/*
 * Keeps a registry of enumeration-like instances for each type. Each EnumClass constructor adds
 * the new object to a bundle keyed by its exact runtime type. GetInstances<T> and Parse<T> read
 * that bundle through a read-only view. Fetching a bundle for the first time touches a public
 * static field, so predeclared instances such as DotNetLanguage's VB and CSharp are registered
 * before the first query.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace FensaFen.Core {

  /// <summary>
  /// Base abstract class for generalized Enumerators that are representable by name/description pairs.
  /// </summary>
  /// <remarks>
  /// Supports "IsDefault" which means that a given enumeration has what is considered a default value. 
  /// </remarks>
  public abstract class EnumClass {

    public static ReadOnlyCollection<T> GetInstances<T>() where T : EnumClass {
      InstancesBundle instancesBundle = InstancesBundle.GetBundle(typeof(T));
      return instancesBundle.GetReadOnlyCollection<T>();
    }

    /// <summary>
    /// Matches Name exactly and case-sensitively and returns null on no match;
    /// Parse&lt;DotNetLanguage&gt;("CSharp") is null because the name is "C#".
    /// </summary>
    public static T Parse<T>(String name) where T : EnumClass {
      return GetInstances<T>().FirstOrDefault(gi => gi.Name == name);
    }

    protected EnumClass(String name, String description) {
      Name = name;
      Description = description;
      // Registers under this.GetType(), so a subclass instance appears only under its own type,
      // never in a base class's instances.
      InstancesBundle instancesBundle = InstancesBundle.GetBundle(this.GetType());
      instancesBundle.Add(this);
    }

    public String Name { get; protected set; }
    public String Description { get; protected set; }
    
    public Boolean IsDefault { get; set; }

    public override string ToString() {
      return Name;
    }
   
    internal class InstancesBundle {
      private InstancesBundle(Type type) {
        _instances = TypeFns.ConstructGenericInstance(typeof(List<>), new[] { type });
        _readonlyCollection = TypeFns.ConstructGenericInstance(typeof(ReadOnlyCollection<>), new[] { type }, _instances);

      }

      public static InstancesBundle GetBundle(Type type) {
        InstancesBundle instancesBundle;
        // The bundle enters the map before InsureStaticConstruction runs. Constructors triggered
        // there call GetBundle again on the same thread, re-enter the lock, and must find this
        // bundle rather than create a second one.
        lock (_instanceMap) {
          if (!_instanceMap.TryGetValue(type, out instancesBundle)) {
            instancesBundle = new InstancesBundle(type);
            _instanceMap[type] = instancesBundle;
            InsureStaticConstruction(type);
          }
        }
        return instancesBundle;
      }

      // insure that static instances have been contructed
      private static void InsureStaticConstruction(Type type) {
        // Reading any public static field runs the type's static initializer. A type without one
        // gets no trigger, and its instances appear only once constructed elsewhere.
        var fieldInfo = type.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).FirstOrDefault();
        if (fieldInfo != null)
          fieldInfo.GetValue(null);
      }
      public void Add(Object item) {
        ((System.Collections.IList)_instances).Add(item);
      }

      public ReadOnlyCollection<T> GetReadOnlyCollection<T>() {
        return (ReadOnlyCollection<T>)_readonlyCollection;
      }

      private Object _readonlyCollection;
      private Object _instances;
     
      static Dictionary<Type, InstancesBundle> _instanceMap = new Dictionary<Type, InstancesBundle>();
    }
  }

  public class DotNetLanguage : EnumClass {

    protected DotNetLanguage(String name) : base(name, name) { }

    public static IEnumerable<DotNetLanguage> GetInstances() {
      return GetInstances<DotNetLanguage>();
    }

    public bool IsVB {
      get {
        return this == VB;
      }
    }

    public bool IsCSharp {
      get {
        return this == CSharp;
      }
    }

    /// <summary>
    /// These two constructions register the instances; Default and All only reference them, so no
    /// further instances are added.
    /// </summary>
    public static DotNetLanguage VB = new DotNetLanguage("VisualBasic", "Visual Basic", "vb", "vbproj");
    public static DotNetLanguage CSharp = new DotNetLanguage("C#", "C#", "cs", "csproj");
    public static DotNetLanguage Default = DotNetLanguage.CSharp;
    public static DotNetLanguage[] All = { DotNetLanguage.CSharp, DotNetLanguage.VB };

    private DotNetLanguage(String name, String description, String codeFileExtension, String projectFileExtension) : base(name, description) {
      CodeFileExtension = codeFileExtension;
      ProjectFileExtension = projectFileExtension;
    }

    public string CodeFileExtension {
      get;
      private set;
    }

    public string ProjectFileExtension {
      get;
      private set;
    }
  }
}
