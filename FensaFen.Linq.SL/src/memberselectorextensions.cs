/*
 * Fluent helpers that wrap a path, or a method with its predicate or projection, in an unbound
 * MemberSelector and append it through ChainSelector, returning a copy of the receiver's own type.
 */
using FensaFen.Core;

namespace FensaFen.Linq {
  public static class MemberSelectorExtensions {
    public static T Dot<T>(this T memberSelector, string propertyPath) where T : MemberSelector {
      var ms = new MemberSelector(propertyPath);
      return (T)memberSelector.ChainSelector(ms);
    }
    public static T Chain<T>(this T memberSelector, string methodName, IPredicateDescription predicate) where T : MemberSelector {
      var ms = new MemberSelector(methodName, predicate);
      return (T)memberSelector.ChainSelector(ms);
    }
    public static T Chain<T>(this T memberSelector, string methodName, IProjectionSelector projection) where T : MemberSelector {
      var ms = new MemberSelector(methodName, projection);
      return (T)memberSelector.ChainSelector(ms);
    }
  }
}
