using System.Linq.Expressions;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.Linq {
  /// <summary>
  /// <see cref="MemberSelector"/>-specific extensions.
  /// </summary>
  public static class MemberSelectorExtensions {

    /// <summary>
    /// Chains another property path onto the end of this selector. 
    /// </summary>
    /// <typeparam name="T">The MemberSelector type</typeparam>
    /// <param name="memberSelector">The base member selector.</param>
    /// <param name="propertyPath">The property path to chain. Should not start with a path delimitter.</param>
    /// <returns>An instance of the MemberSelector type with the chained path.</returns>
    public static T Dot<T>(this T memberSelector, string propertyPath) where T : MemberSelector {
      // The path is chained unresolved and takes this selector's return type as its instance type.
      var chainedSel = new MemberSelector(propertyPath);
      // The result is a clone of the given selector, which is not modified.
      return (T)memberSelector.ChainSelector(chainedSel);
    }

    /// <summary>
    /// Chains an Enumerable member function, like <c>Any</c>, onto the end of this selector.
    /// </summary>
    /// <typeparam name="T">The MemberSelector type</typeparam>
    /// <param name="memberSelector">The base member selector.</param>
    /// <param name="methodName">The name of an Enumerable function, like <c>Any</c>.</param>
    /// <param name="predicate">The predicate to apply.</param>
    /// <returns>An instance of the MemberSelector type with the chained path.</returns>
    public static T Chain<T>(this T memberSelector, string methodName, IPredicateDescription predicate) where T : MemberSelector {
      // The method is looked up on the return type of the path so far, typically as an Enumerable
      // extension over its elements.
      var chainedSel = new MemberSelector(methodName, predicate);
      return (T)memberSelector.ChainSelector(chainedSel);
    }


    /// <summary>
    /// Chains an Enumerable member function with a projection, like <c>Sum</c>, onto the end of this selector.
    /// </summary>
    /// <typeparam name="T">The MemberSelector type</typeparam>
    /// <param name="memberSelector">The base member selector.</param>
    /// <param name="methodName">The name of an Enumerable function, like <c>Sum</c>.</param>
    /// <param name="projection">The projection to apply.</param>
    /// <returns>An instance of the MemberSelector type with the chained path.</returns>
    public static T Chain<T> (this T memberSelector, string methodName, IProjectionSelector projection) where T : MemberSelector {
      // The projection is resolved against the collection's element type when the method is found.
      var chainedSel = new MemberSelector(methodName, projection);
     return (T)memberSelector.ChainSelector(chainedSel);
    }
  }

}
