/*
 * Implementers build an expression from a supplied parameter expression.
 */
using System.Linq.Expressions;

namespace FensaFen.Linq {
  internal interface IPredicateExpressionBuilder {
    Expression Build(ParameterExpression parameterExpr);
  }
}
