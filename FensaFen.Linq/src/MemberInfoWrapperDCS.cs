/*
 * Serializes reflection members by description rather than by reference. On the server side,
 * setting MemberInfo records IsNull, Name and a TypeWrapper of the declaring type, plus parameter
 * type wrappers for methods and constructors, and those DataMember values are what travel. On the
 * client side, reading MemberInfo calls Restore, which asks the concrete wrapper's FindMember to
 * locate the member again by reflection. Restore caches the result per instance and in a static
 * map shared by all wrappers under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.Linq {
  [KnownType(typeof(ConstructorInfoWrapperDCS))]
  [KnownType(typeof(MethodBaseWrapperDCS))]
  [KnownType(typeof(FieldInfoWrapperDCS))]
  [KnownType(typeof(PropertyInfoWrapperDCS))]
  [DataContract]
  public abstract class MemberInfoWrapperDCS : IMemberInfoWrapper {

    protected MemberInfoWrapperDCS() { }

    /// <summary>
    /// Implemented by each concrete wrapper to locate the member again from the serialized values;
    /// Restore calls it on a cache miss.
    /// </summary>
    protected abstract MemberInfo FindMember();

    internal static MemberInfoWrapperDCS Create(MemberInfo memberInfo) {
      MemberInfoWrapperDCS memberInfoWrapper = null;
      switch (memberInfo.MemberType) {
        case MemberTypes.Constructor:
          memberInfoWrapper = ConstructorInfoWrapperDCS.Create((ConstructorInfo)memberInfo);
          break;
        case MemberTypes.Field:
          memberInfoWrapper = FieldInfoWrapperDCS.Create((FieldInfo)memberInfo);
          break;
        case MemberTypes.Method:
          memberInfoWrapper = MethodInfoWrapperDCS.Create((MethodInfo)memberInfo);
          break;
        case MemberTypes.Property:
          memberInfoWrapper = PropertyInfoWrapperDCS.Create((PropertyInfo)memberInfo);
          break;
        default:
          throw new Exception(String.Format("MemberInfo \"{0}\" could not be handled.", memberInfo));
      }
      return memberInfoWrapper;
    }

    // server side members use memberInfo - we cache it
    private MemberInfo _memberInfo;


    // client side uses the Serialized members
    public MemberInfo MemberInfo {
      get {
        return Restore();
      }
      set {
        Initialize(value);
      }
    }

    [DataMember]
    public bool IsNull { get; set; }

    [DataMember]
    public string Name { get; set;}

    [DataMember]
    public ITypeWrapper DeclaringTypeWrapper { get; set;}

    /// <summary>
    /// When memberInfo is null, Name and DeclaringTypeWrapper are left unset and IsNull alone tells
    /// Restore to return null.
    /// </summary>
    protected void Initialize(MemberInfo memberInfo) {
      _memberInfo = memberInfo;
      IsNull = (memberInfo == null);
      if (IsNull) return;
      Name = memberInfo.Name;
      DeclaringTypeWrapper = new TypeWrapper(memberInfo.DeclaringType);
    }

    /// <summary>
    /// Lookup order is IsNull, then the instance field, then the static map, then FindMember. The
    /// map lookup writes straight into _memberInfo, and FindMember runs outside the lock, so two
    /// threads may both resolve the same key before either stores it.
    /// </summary>
    internal MemberInfo Restore() {

      if (IsNull) return null;
      // if we have a cached memberInfo
      if (_memberInfo != null) return _memberInfo;
      // alot of querries will have the same MemberInfoWrapper - it is wasteful to always have to do reflection on it. so we cache here.
      lock (__lock) {
        if (__memberInfoMap.TryGetValue(this, out _memberInfo)) {
          return _memberInfo;
        }
      }
      _memberInfo = FindMember();
      lock (__lock) {
        __memberInfoMap[this] = _memberInfo;
      }
      return _memberInfo;
    }
    private static Object __lock = new Object();
    private static Dictionary<MemberInfoWrapperDCS, MemberInfo> __memberInfoMap = new Dictionary<MemberInfoWrapperDCS, MemberInfo>();
  }


  [KnownType(typeof(MethodInfoWrapperDCS))]
  [DataContract]
  public abstract class MethodBaseWrapperDCS : MemberInfoWrapperDCS, IMethodBaseWrapper {

    protected MethodBaseWrapperDCS() { }

    [DataMember]
    public List<ITypeWrapper> ParameterTypeWrappers { get; set;}

    /// <summary>
    /// Overloads the base Initialize for methods and constructors, adding one TypeWrapper per
    /// parameter in declaration order so the signature travels along with the name.
    /// </summary>
    protected void Initialize(MethodBase methodBase) {
      base.Initialize(methodBase);
      if (IsNull) return;
      ParameterTypeWrappers = methodBase.GetParameters().Select(pi => new TypeWrapper(pi.ParameterType)).Cast<ITypeWrapper>().ToList();
    }
  }
}
