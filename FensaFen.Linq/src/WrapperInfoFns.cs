/*
 * Creates reflection wrappers for members, constructors and methods, choosing the DCS or the plain
 * wrapper type by reading FensaFenConfig.Instance.ObjectServer.UseDCS on every call, so a change
 * to that flag affects later calls.
 */
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.Linq {
  internal static class WrapperInfoFns {

    public static IMemberInfoWrapper CreateMemberInfoWrapper(MemberInfo memberInfo) {
      var ibConfig = FensaFenConfig.Instance;
      // The as cast applies only to the non-DCS branch, because as binds more tightly than the
      // conditional operator.
      return ibConfig.ObjectServer.UseDCS ?
        MemberInfoWrapperDCS.Create(memberInfo) : MemberInfoWrapper.Create(memberInfo) as IMemberInfoWrapper;
    }

    public static IConstructorInfoWrapper CreateConstructorInfoWrapper(ConstructorInfo constructorInfo) {
      var ibConfig = FensaFenConfig.Instance;
      return ibConfig.ObjectServer.UseDCS ?
        ConstructorInfoWrapperDCS.Create(constructorInfo) : ConstructorInfoWrapper.Create(constructorInfo) as IConstructorInfoWrapper;
    }

    public static IMethodInfoWrapper CreateMethodInfoWrapper(MethodInfo methodInfo) {
      var ibConfig = FensaFenConfig.Instance;
      return ibConfig.ObjectServer.UseDCS ?
        MethodInfoWrapperDCS.Create(methodInfo) : MethodInfoWrapper.Create(methodInfo) as IMethodInfoWrapper;
    }
  }
}
