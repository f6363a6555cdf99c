/*
 * Declares filter comparison operators, an internal and/or combinator for predicate descriptions,
 * and a builder interface that turns a description into an expression.
 */
using System.Linq.Expressions;
using FensaFen.Core;

namespace FensaFen.Linq {
  public enum FilterOperator {
    IsLessThan,
    IsLessThanOrEqualTo,
    IsEqualTo,
    IsNotEqualTo,
    IsGreaterThanOrEqualTo,
    IsGreaterThan,
    StartsWith,
    EndsWith,
    Contains,
    InList
  }

  internal enum PredicateDescriptionOperator { None, And, Or };

  internal interface IPredicateBuilder : IPredicateDescription {
    Expression Build(ParameterExpression parameterExpr);
  }

}
