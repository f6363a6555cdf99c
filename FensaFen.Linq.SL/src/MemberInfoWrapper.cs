/*
 * Wraps reflection members so they can travel through DataContract serialization, in two forms.
 * The plain wrappers hold the MemberInfo itself as a data member, each typed property being a cast
 * view of that same member. The DCS wrappers instead serialize a null flag, the member name and
 * wrapped types. On first read they look the member up again by reflection, caching the result on
 * the instance and in a static map shared by all DCS wrappers. Both families are built through a
 * static Create that dispatches on MemberType.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

using FensaFen.Core;

namespace FensaFen.Linq {

  /// <summary>
  /// KnownType lets the serializer accept these subclasses wherever the abstract base type is
  /// declared.
  /// </summary>
  [DataContract]
  [KnownType(typeof(FieldInfoWrapper))]
  [KnownType(typeof(ConstructorInfoWrapper))]
  [KnownType(typeof(MethodBaseWrapper))]
  [KnownType(typeof(PropertyInfoWrapper))]
  public abstract class MemberInfoWrapper : IMemberInfoWrapper {

    protected MemberInfoWrapper() {
    }

    [DataMember]
    public MemberInfo MemberInfo { get; set; }

    /// <summary>
    /// Any member kind other than constructor, field, method or property, such as an event, throws.
    /// </summary>
    internal static MemberInfoWrapper Create(MemberInfo memberInfo) {
      MemberInfoWrapper wrapper = null;
      switch (memberInfo.MemberType) {
        case MemberTypes.Constructor:
          wrapper = ConstructorInfoWrapper.Create((ConstructorInfo)memberInfo);
          break;
        case MemberTypes.Field:
          wrapper = FieldInfoWrapper.Create((FieldInfo)memberInfo);
          break;
        case MemberTypes.Method:
          wrapper = MethodInfoWrapper.Create((MethodInfo)memberInfo);
          break;
        case MemberTypes.Property:
          wrapper = PropertyInfoWrapper.Create((PropertyInfo)memberInfo);
          break;
        default:
          throw new Exception(string.Format("MemberInfo \"{0}\" could not be handled.", memberInfo));
      }
      return wrapper;
    }
  }

  [DataContract]
  [KnownType(typeof(MethodInfoWrapper))]
  public abstract class MethodBaseWrapper : MemberInfoWrapper, IMethodBaseWrapper {

    protected MethodBaseWrapper() {
    }

  }

  [DataContract]
  public class ConstructorInfoWrapper : MethodBaseWrapper, IConstructorInfoWrapper {

    protected ConstructorInfoWrapper() {
    }

    public static ConstructorInfoWrapper Create(ConstructorInfo constructorInfo) {
      return new ConstructorInfoWrapper { ConstructorInfo = constructorInfo };
    }

    /// <summary>
    /// Casts the stored MemberInfo back; the getter throws if MemberInfo holds a different member
    /// kind.
    /// </summary>
    [DataMember]
    public ConstructorInfo ConstructorInfo {
      get {
        return (ConstructorInfo)MemberInfo;
      }
      set {
        MemberInfo = value;
      }
    }
  }

  [DataContract]
  [KnownType(typeof(FieldInfoWrapperDCS))]
  [KnownType(typeof(ConstructorInfoWrapperDCS))]
  [KnownType(typeof(MethodBaseWrapperDCS))]
  [KnownType(typeof(PropertyInfoWrapperDCS))]
  public abstract class MemberInfoWrapperDCS : IMemberInfoWrapper {

    protected MemberInfoWrapperDCS() {
    }

    private MemberInfo _memberInfo;
    private static Object __lock = new Object();
    /// <summary>
    /// Keyed by wrapper equality, so separately deserialized wrappers describing the same member
    /// share one lookup result; always accessed under __lock.
    /// </summary>
    private static Dictionary<MemberInfoWrapperDCS, MemberInfo> __memberInfoMap = new Dictionary<MemberInfoWrapperDCS, MemberInfo>();

    protected abstract MemberInfo FindMember();

    internal static MemberInfoWrapperDCS Create(MemberInfo memberInfo) {
      MemberInfoWrapperDCS wrapper = null;
      switch (memberInfo.MemberType) {
        case MemberTypes.Constructor:
          wrapper = ConstructorInfoWrapperDCS.Create((ConstructorInfo)memberInfo);
          break;
        case MemberTypes.Field:
          wrapper = FieldInfoWrapperDCS.Create((FieldInfo)memberInfo);
          break;
        case MemberTypes.Method:
          wrapper = MethodInfoWrapperDCS.Create((MethodInfo)memberInfo);
          break;
        case MemberTypes.Property:
          wrapper = PropertyInfoWrapperDCS.Create((PropertyInfo)memberInfo);
          break;
        default:
          throw new Exception(string.Format("MemberInfo \"{0}\" could not be handled.", memberInfo));
      }
      return wrapper;
    }

    public MemberInfo MemberInfo {
      get {
        return Restore();
      }
      set {
        Initialize(value);
      }
    }

    [DataMember]
    public bool IsNull { get; set;}

    [DataMember]
    public String Name { get; set; }

    [DataMember]
    public ITypeWrapper DeclaringTypeWrapper { get; set; }

    /// <summary>
    /// Keeps the live member and records what FindMember needs after deserialization; a null member
    /// only sets IsNull, leaving Name and DeclaringTypeWrapper unset.
    /// </summary>
    protected void Initialize(MemberInfo memberInfo) {
      this._memberInfo = memberInfo;
      IsNull = (memberInfo == null);
      if (IsNull) return;
      Name = memberInfo.Name;
      DeclaringTypeWrapper = new TypeWrapperSL(memberInfo.DeclaringType);
    }

    /// <summary>
    /// Lookup order is: the null flag, the instance's own member, the shared map, then FindMember.
    /// FindMember runs outside the lock, so two threads may both resolve the same member, and the
    /// later write to the map replaces the earlier one. The map lookup relies on the subclass's
    /// Equals and GetHashCode.
    /// </summary>
    internal MemberInfo Restore() {
      if (IsNull) return null;
      if (this._memberInfo != null) return this._memberInfo;
      lock (__lock) {
        if (__memberInfoMap.TryGetValue(this, out _memberInfo)) return _memberInfo;
      }
      _memberInfo = FindMember();
      lock (__lock) {
        __memberInfoMap[this] = this._memberInfo;
      }
      return this._memberInfo;
    }

  }

  [DataContract]
  [KnownType(typeof(MethodInfoWrapperDCS))]
  public abstract class MethodBaseWrapperDCS : MemberInfoWrapperDCS, IMethodBaseWrapper {

    protected MethodBaseWrapperDCS(): base() {
    }

    [DataMember]
    public List<ITypeWrapper> ParameterTypeWrappers { get; set; }

    /// <summary>
    /// Parameter types are recorded in declaration order, which constructor lookup and wrapper
    /// equality depend on.
    /// </summary>
    protected void Initialize(MethodBase methodBase) {
      base.Initialize(methodBase);
      if (IsNull) return;
      ParameterTypeWrappers = methodBase.GetParameters().Select(pi => new TypeWrapperSL(pi.ParameterType)).Cast<ITypeWrapper>().ToList();
    }

  }

  [DataContract]
  public class ConstructorInfoWrapperDCS : MethodBaseWrapperDCS, IConstructorInfoWrapper {

    protected ConstructorInfoWrapperDCS()
      : base() {
    }

    public static ConstructorInfoWrapperDCS Create(ConstructorInfo constructorInfo) {
      return new ConstructorInfoWrapperDCS { ConstructorInfo = constructorInfo };
    }

    public ConstructorInfo ConstructorInfo {
      get {
        return (ConstructorInfo)Restore();
      }
      // Goes through the ConstructorInfo overload of Initialize, which chains up through the
      // MethodBase level, so ParameterTypeWrappers is filled along with name and declaring type.
      set {
        Initialize(value);
      }
    }

    protected void Initialize(ConstructorInfo constructorInfo) {
      base.Initialize(constructorInfo);
    }

    protected override MemberInfo FindMember() {
      // GetConstructor with a type array matches a public instance constructor with exactly these
      // parameter types; no match throws.
      var ci = DeclaringTypeWrapper.Type.GetConstructor(ParameterTypeWrappers.Select(w => w.Type).ToArray());
      if (ci == null) throw new Exception("Unable to locate constructor for: " + DeclaringTypeWrapper.Type.Name);
      return ci;
    }

    public override bool Equals(object obj) {
      if (this == obj) return true;
      ConstructorInfoWrapperDCS other = obj as ConstructorInfoWrapperDCS;
      if (other == null) return false;
      // Name, declaring type and the ordered parameter list together identify one overload, and
      // these are the values that key the shared map in Restore.
      return Name.Equals(other.Name) &&
        DeclaringTypeWrapper.Equals(other.DeclaringTypeWrapper) &&
        ParameterTypeWrappers.SequenceEqual(other.ParameterTypeWrappers);
    }

    public override int GetHashCode() {
      // XOR of the same three parts, so wrappers equal under Equals hash alike.
      return Name.GetHashCode() ^ DeclaringTypeWrapper.GetHashCode() ^ ParameterTypeWrappers.GetAggregateHashCode();
    }
  }

  [DataContract]
  public class FieldInfoWrapper : MemberInfoWrapper, IFieldInfoWrapper {

    protected FieldInfoWrapper() {
    }

    public static FieldInfoWrapper Create(FieldInfo fieldInfo) {
      return new FieldInfoWrapper { FieldInfo = fieldInfo };
    }

    [DataMember]
    public FieldInfo FieldInfo {
      get {
        return (FieldInfo)MemberInfo;
      }
      set {
        MemberInfo = value;
      }
    }
  }

  [DataContract]
  public class FieldInfoWrapperDCS : MemberInfoWrapperDCS, IFieldInfoWrapper {

    protected FieldInfoWrapperDCS()
      : base() {
    }

    public static FieldInfoWrapperDCS Create(FieldInfo fieldInfo) {
      return new FieldInfoWrapperDCS { FieldInfo = fieldInfo };
    }

    public FieldInfo FieldInfo {
      get {
        return (FieldInfo)Restore();
      }
      set {
        Initialize(value);
      }
    }

    /// <summary>
    /// Takes part in equality and hashing, but not in the reflection lookup.
    /// </summary>
    [DataMember]
    public ITypeWrapper FieldTypeWrapper { get; set; }

    protected void Initialize(FieldInfo fieldInfo) {
      base.Initialize(fieldInfo);
      if (IsNull) return;
      FieldTypeWrapper = new TypeWrapperSL(fieldInfo.FieldType);
    }

    protected override MemberInfo FindMember() {
      // Only public fields declared directly on the declaring type, static or instance, are found;
      // any other field makes Restore throw here.
      BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Public |
                    BindingFlags.Instance | BindingFlags.Static;
      var fi = DeclaringTypeWrapper.Type.GetField(Name, flags);
      if (fi == null) throw new Exception("Unable to locate field: " + Name);
      return fi;
    }

    /// <summary>
    /// Two field wrappers match on name, declaring type and field type.
    /// </summary>
    public override bool Equals(object obj) {
      if (this == obj) return true;
      var other = obj as FieldInfoWrapperDCS;
      if (other == null) return false;
      return Name.Equals(other.Name) &&
                DeclaringTypeWrapper.Equals(other.DeclaringTypeWrapper) &&
                FieldTypeWrapper.Equals(other.FieldTypeWrapper);
    }

    public override int GetHashCode() {
      return Name.GetHashCode() ^ DeclaringTypeWrapper.GetHashCode() ^ FieldTypeWrapper.GetHashCode();
    }
  }

  [DataContract]
  public class MethodInfoWrapper : MethodBaseWrapper, IMethodInfoWrapper {

    protected MethodInfoWrapper() {
    }

    public static MethodInfoWrapper Create(MethodInfo methodInfo) {
      return new MethodInfoWrapper { MethodInfo = methodInfo };
    }

    /// <summary>
    /// As with the other plain wrappers, this property and MemberInfo read and write the same
    /// stored member.
    /// </summary>
    [DataMember]
    public MethodInfo MethodInfo {
      get {
        return (MethodInfo)MemberInfo;
      }
      set {
        MemberInfo = value;
      }
    }
  }
}
