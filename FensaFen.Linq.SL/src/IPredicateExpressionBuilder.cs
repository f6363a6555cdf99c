/*
 * Builds a predicate expression over the given lambda parameter.
 */
using System.Linq.Expressions;
using FensaFen.Core;

#pragma warning disable 1591

namespace FensaFen.Linq {
  internal interface IPredicateExpressionBuilder {
    Expression Build(ParameterExpression parameterExpr);
  }
}
