using System;
using System.Linq.Expressions;
using FensaFen.Core;
using System.Linq;
using System.ComponentModel;

namespace FensaFen.Linq {
  public static class DynamicQueryExtensions {

    #region SortSelector


    /// <summary>
    /// Order sets sort priority: selector is the primary key, other breaks ties.
    /// </summary>
    public static CompositeSortSelector ThenBy(this ISortSelector selector, ISortSelector other) {
      return new CompositeSortSelector(new ISortSelector[] { selector, other });
    }

    /// <summary>
    /// Generate a composite <see cref="ISortSelector"/> from this <see cref="ISortSelector"/> and another property name.
    /// </summary>
    /// <param name="selector">The <see cref="ISortSelector"/>.</param>
    /// <param name="propertyPath">The property name or path to sort by.</param>
    /// <param name="sortDirection">The sort direction - default is Ascending.</param>
    /// <example>
    ///     var selector = new SortSelector("LastName", ListSortDirection.Ascending).ThenBy("FirstName", ListSortDirection.Ascending);
    /// </example>
    public static CompositeSortSelector ThenBy(this ISortSelector selector, string propertyPath, ListSortDirection sortDirection = ListSortDirection.Ascending) {
      return selector.ThenBy(new SortSelector(propertyPath, sortDirection));
    }
    #endregion

    #region ProjectionSelector

    /// <summary>
    /// Generate an <see cref="AnonymousProjectionSelector"/> from this <see cref="IProjectionSelector"/> and another <see cref="IProjectionSelector"/>.
    /// </summary>
    /// <param name="selector">The <see cref="IProjectionSelector"/>.</param>
    /// <param name="other">The other <see cref="IProjectionSelector"/>.</param>
    public static AnonymousProjectionSelector Combine(this IProjectionSelector selector, IProjectionSelector other) {
      // Fields from both selectors are merged into one anonymous projection, selector's first.
      return new AnonymousProjectionSelector(new IProjectionSelector[] { selector, other });
    }

    /// <summary>
    /// Generate an <see cref="AnonymousProjectionSelector"/> from this <see cref="IProjectionSelector"/> and a property name.
    /// </summary>
    /// <param name="selector">The <see cref="IProjectionSelector"/>.</param>
    /// <param name="propertyName">The property name.</param>
    /// <param name="alias">Optional alias for the property.</param>
    public static AnonymousProjectionSelector Combine(this IProjectionSelector selector, string propertyName, string alias = null) {
      return selector.Combine(new ProjectionSelector(propertyName, alias));
    }

    #endregion

    #region PredicateDescription

    public static CompositePredicateDescription And(this IPredicateDescription predicate, IPredicateDescription other) {
      // Both sides must describe the same record type, or the composite could not become one typed
      // lambda. Two descriptions whose types are both still null compare equal and pass.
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
      // Not is unary, so the second operand is null; the type check used by And and Or does not
      // apply.
      return new CompositePredicateDescription(PredicateDescriptionOperator.Not, predicate, null);
    }

    public static Expression<Func<T, Boolean>> ToPredicate<T>(this IPredicateDescription predicate) {
      // A description with no instance type takes T from the first call; the cast assumes every
      // such description implements IHasLazyInstanceType, and after this it stays bound to T.
      if (predicate.InstanceType == null) {
        ((IHasLazyInstanceType) predicate).SetInstanceType(typeof(T));
      }
      // Runs after the lazy assignment, so a description with no type yet always passes here; only
      // one already bound to another type is refused, with the bound type named in the message.
      if (predicate.InstanceType != typeof(T)) {
        throw new Exception(string.Concat("T must be ", predicate.InstanceType));
      }
      var lambda = predicate.ToLambdaExpression();
      // The cast holds only if ToLambdaExpression builds a lambda whose parameter type matches
      // InstanceType, which the check above ties to T.
      return (Expression<Func<T, bool>>)lambda;
    }

    #endregion


  }
}
