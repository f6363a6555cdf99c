using System;
using System.Linq.Expressions;

namespace FensaFen.Core {
  /// <summary>
  /// Implemented by <see cref="PredicateDescription"/> and classes that inherit from it.
  /// </summary>
  public interface IPredicateDescription {
    /// <summary>
    /// The <see cref="Type"/> of the instance to which this IPredicateDescription applies.
    /// </summary>
    Type InstanceType { get; }

    /// <summary>
    /// Creates a lambda expression.
    /// </summary>
    /// <returns>A LambdaExpression instance.</returns>
    /// <example>
    ///     var e3 = ep1.ToLambdaExpression();            // x => ((x.Company.StartsWith("A\") AndAlso (x.Region == \"CA\")) AndAlso (x.FoundedOn.Value == new DateTime(2000, 1, 1, 0, 0, 0, 0)))
    ///     Predicate predicate = ep3.Evaluate() as Predicate;  // (Company StartsWith "A" And Region = "CA") And FoundedOn = '2000-01-01 00:00:00:000'
    /// </example>
    LambdaExpression ToLambdaExpression();

    /// <summary>
    /// Converts this PredicateDescription into a typed Expression.
    /// </summary>
    /// <typeparam name="T">The type of the instance to which the expression applies.</typeparam>
    Expression<Func<T, bool>> ToPredicate<T>();
  }

}
