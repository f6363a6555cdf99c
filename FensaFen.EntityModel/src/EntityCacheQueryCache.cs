/*
 * Compares and hashes LINQ expressions so that a constant holding an EntityQueryProxy is
 * identified only by its EntityType, and one holding an EntityQuery only by its ElementType. Two
 * queries rooted on the same type thus compare equal and hash alike, whatever other state those
 * objects carry. Other constants fall back to value equality and the base hash. Both classes must
 * change together, since equal expressions need equal hash codes.
 */
using System;
using System.Linq.Expressions;
using FensaFen.EntityModel;
using FensaFen.Linq;

namespace FensaFen.EntityModel {
  internal class CacheQueryExpressionComparer : ExpressionComparer {

    #region Public static methods

    public static bool AreEqual(Expression e1, Expression e2) {
      CacheQueryExpressionComparer comparer = new CacheQueryExpressionComparer();
      return comparer.Compare(e1, e2);
    }

    #endregion

    protected override bool CompareConstant(ConstantExpression e1, ConstantExpression e2) {

      // Both values must be the same kind; a proxy against an EntityQuery falls through to the
      // Equals check below.
      if (e1.Value is EntityQueryProxy && e2.Value is EntityQueryProxy)
        return object.Equals(((EntityQueryProxy)e1.Value).EntityType, ((EntityQueryProxy)e2.Value).EntityType);

      if (e1.Value is EntityQuery && e2.Value is EntityQuery)
        return object.Equals(((EntityQuery)e1.Value).ElementType, ((EntityQuery)e2.Value).ElementType);

      return Equals(e1.Value, e2.Value) || FalseWithMessage("Value");
    }

  } // end CacheQueryExpressionComparer

  internal class CacheQueryHashCodeCalculator : FensaFen.Linq.ExpressionHashCodeCalculator {

    internal CacheQueryHashCodeCalculator() {
    }

    public static int CalculateHashCode(Expression e) {
      var c = new CacheQueryHashCodeCalculator();
      return c.GetExpressionHashCode(e);
    }

    /// <summary>
    /// Mirrors CompareConstant case by case, so constants it calls equal get the same hash code.
    /// </summary>
    protected override int GetHashCodeConstant(ConstantExpression e) {
      var qp = e.Value as EntityQueryProxy;
      if (qp != null) {
        return qp.EntityType.GetHashCode();
      }
      var eq = e.Value as EntityQuery;
      if (eq != null) {
        return eq.ElementType.GetHashCode();
      }
      return base.GetHashCodeConstant(e);
    }
  }
}
