/*
 * Creates reflection wrappers, choosing the DataContract variant or the plain variant from the
 * UseDCS setting of the configured object server. The setting is read on every call, so a change
 * takes effect for the next wrapper created. Callers get back the shared interface type in either
 * case.
 */
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.Linq {
  internal static class WrapperInfoFns {

    public static IMemberInfoWrapper CreateMemberInfoWrapper(MemberInfo memberInfo) {
      return FensaFenConfig.Instance.ObjectServer.UseDCS ?
        (IMemberInfoWrapper)MemberInfoWrapperDCS.Create(memberInfo) :
        (IMemberInfoWrapper)MemberInfoWrapper.Create(memberInfo);
    }

    public static IConstructorInfoWrapper CreateConstructorInfoWrapper(ConstructorInfo constructorInfo) {
      return FensaFenConfig.Instance.ObjectServer.UseDCS ?
        (IConstructorInfoWrapper)ConstructorInfoWrapperDCS.Create(constructorInfo) :
        (IConstructorInfoWrapper)ConstructorInfoWrapper.Create(constructorInfo);
    }

    public static IMethodInfoWrapper CreateMethodInfoWrapper(MethodInfo methodInfo) {
      return FensaFenConfig.Instance.ObjectServer.UseDCS ?
        (IMethodInfoWrapper)MethodInfoWrapperDCS.Create(methodInfo) :
        (IMethodInfoWrapper)MethodInfoWrapper.Create(methodInfo);
    }
  }
}
