/*
 * Extension methods that turn predicate descriptions into typed lambdas and join predicates,
 * projections and sort selectors into composite descriptions. ToPredicate binds an unbound
 * predicate to the requested element type before building its expression. And and Or require both
 * operands to share one InstanceType, while the Combine and ThenBy overloads take either a
 * selector or a path to build one from.
 */
using System;
using System.Linq.Expressions;
using FensaFen.Core;
namespace FensaFen.Linq {

  public static class DynamicQueryExtensions {

    public static Expression<Func<T, bool>> ToPredicate<T>(this IPredicateDescription predicate) {
      // An unbound predicate is bound to T in place, so the caller's own instance is changed by
      // this call.
      if (predicate.InstanceType == null) {
        ((IHasLazyInstanceType)predicate).SetInstanceType(typeof(T));
      }

      // A predicate bound to another type is not rebound; the call repeats on CreateUnboundCopy's
      // result, which the first check binds to T if that copy reports no InstanceType.
      if (predicate.InstanceType != typeof(T)) {
        return ToPredicate<T>(predicate.CreateUnboundCopy());
      }

      return (Expression <Func<T, bool>>)predicate.ToLambdaExpression();
    }

    public static CompositePredicateDescription And(this IPredicateDescription predicate, IPredicateDescription other) {
      // Two predicates that are both still unbound have null types, which compare equal, so they
      // can be combined.
      if (other.InstanceType != predicate.InstanceType) {
        throw new Exception("PredicateDescriptions can only be combined if their InstanceTypes are the same");
      }
      return new CompositePredicateDescription(PredicateDescriptionOperator.And, predicate, other);
    }

    public static CompositePredicateDescription Or(this IPredicateDescription predicate, IPredicateDescription other) {
      if (other.InstanceType != predicate.InstanceType) {
        throw new Exception("PredicateDescriptions can only be combined if their InstanceTypes are the same");
      }

      return new CompositePredicateDescription(PredicateDescriptionOperator.Or, predicate, other);
    }

    public static CompositePredicateDescription Not(this IPredicateDescription predicate) {
      // Not is unary, so the second operand slot is null.
      return new CompositePredicateDescription(PredicateDescriptionOperator.Not, predicate, null);
    }

    public static AnonymousProjectionSelector Combine(this IProjectionSelector selector, IProjectionSelector other) {
      return new AnonymousProjectionSelector(new[] { selector, other });
    }

    /// <summary>
    /// The path becomes a ProjectionSelector built without a type, which stays unbound until
    /// something sets its InstanceType.
    /// </summary>
    public static AnonymousProjectionSelector Combine(this IProjectionSelector selector, string propertyName, string alias = null) {
      return selector.Combine(new ProjectionSelector(propertyName, alias));
    }

    public static CompositeSortSelector ThenBy(this ISortSelector selector, ISortSelector other) {
      return new CompositeSortSelector(new[] { selector, other });
    }

    public static CompositeSortSelector ThenBy(this ISortSelector selector, string propertyPath, System.ComponentModel.ListSortDirection sortDirection = System.ComponentModel.ListSortDirection.Ascending) {
      return selector.ThenBy(new SortSelector(propertyPath, sortDirection));
    }
  }
}
