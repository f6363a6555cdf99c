/*
 * Wraps reflection members for data-contract serialization. Create reads MemberInfo.MemberType and
 * hands the member to the matching wrapper's Create factory. Every wrapper keeps the member in the
 * single MemberInfo property it inherits. ConstructorInfoWrapper exposes that same storage through
 * a typed ConstructorInfo property. The KnownType attributes list the derived wrappers so the
 * serializer can resolve them where a field is typed as the abstract base.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.Linq {
  [KnownType(typeof(ConstructorInfoWrapper))]
  [KnownType(typeof(MethodBaseWrapper))]
  [KnownType(typeof(FieldInfoWrapper))]
  [KnownType(typeof(PropertyInfoWrapper))]
  [DataContract]
  public abstract class MemberInfoWrapper : IMemberInfoWrapper {

    protected MemberInfoWrapper() { }


    /// <summary>
    /// Only constructors, fields, methods and properties are handled; any other MemberTypes value,
    /// such as an event or nested type, throws. A null memberInfo fails on the MemberType read
    /// before the switch is reached.
    /// </summary>
    internal static MemberInfoWrapper Create(MemberInfo memberInfo) {
      MemberInfoWrapper memberInfoWrapper = null;
      switch (memberInfo.MemberType) {
        case MemberTypes.Constructor:
          memberInfoWrapper = ConstructorInfoWrapper.Create((ConstructorInfo)memberInfo);
          break;
        case MemberTypes.Field:
          memberInfoWrapper = FieldInfoWrapper.Create((FieldInfo)memberInfo);
          break;
        case MemberTypes.Method:
          memberInfoWrapper = MethodInfoWrapper.Create((MethodInfo)memberInfo);
          break;
        case MemberTypes.Property:
          memberInfoWrapper = PropertyInfoWrapper.Create((PropertyInfo)memberInfo);
          break;
        default:
          throw new Exception( String.Format( "MemberInfo \"{0}\" could not be handled.", memberInfo ));
      }
      return memberInfoWrapper;
    }

    [DataMember]
    public MemberInfo MemberInfo { get; set; }
  }

  [DataContract]
  [KnownType(typeof(MethodInfoWrapper))]
  public abstract class MethodBaseWrapper : MemberInfoWrapper, IMethodBaseWrapper { 
    protected MethodBaseWrapper() { }
  }

  [DataContract]
  public class ConstructorInfoWrapper : MethodBaseWrapper, IConstructorInfoWrapper {

   
    public static ConstructorInfoWrapper Create(ConstructorInfo constructorInfo) {
      return new ConstructorInfoWrapper { ConstructorInfo = constructorInfo };
    }

    protected ConstructorInfoWrapper() : base() { }

    [DataMember]
    public ConstructorInfo ConstructorInfo {
      get { return (ConstructorInfo) MemberInfo; }
      set { MemberInfo = value; }
    }

    
  }
}
