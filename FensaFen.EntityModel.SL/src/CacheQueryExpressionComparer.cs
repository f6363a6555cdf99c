/*
 * Compares two query expression trees so a cache can match them. A constant holding an
 * EntityQueryProxy or an EntityQuery counts as equal when both sides target the same entity or
 * element type, even if the query objects differ. Other constants fall back to value equality.
 */
using System;
using System.Linq.Expressions;
using FensaFen.Linq;
using FensaFen.Core;
using FensaFen.Core.Reflection;

namespace FensaFen.EntityModel {
  internal class CacheQueryExpressionComparer : ExpressionComparer  {

    public static bool AreEqual(Expression e1, Expression e2) {
      var visitor = new CacheQueryExpressionComparer();
      return visitor.Compare(e1, e2);
    }

    protected override bool CompareConstant(ConstantExpression e1, ConstantExpression e2) {
      // A proxy on one side and an EntityQuery on the other, or a query on only one side, skips
      // both type checks and falls through to plain Equals.
      if (e1.Value is EntityQueryProxy && e2.Value is EntityQueryProxy) {
        return object.Equals(((EntityQueryProxy) e1.Value).EntityType, ((EntityQueryProxy) e2.Value).EntityType);
      } else if (e1.Value is EntityQuery && e2.Value is EntityQuery) {
        return object.Equals(((EntityQuery) e1.Value).ElementType, ((EntityQuery) e2.Value).ElementType);
      } else {
        // Because || short-circuits, FalseWithMessage runs only when Equals fails, and its result
        // is returned.
        return object.Equals(e1.Value, e2.Value) || FalseWithMessage("Value");
      }
    }
  }

}
