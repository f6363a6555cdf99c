/*
 * Hashes query expression trees to match CacheQueryExpressionComparer. Constants holding an
 * EntityQueryProxy or an EntityQuery hash by their entity or element type, so trees that comparer
 * treats as equal get equal hash codes.
 */
using System.Linq.Expressions;
using FensaFen.Linq;

namespace FensaFen.EntityModel {
  internal class CacheQueryHashCodeCalculator : ExpressionHashCodeCalculator {
    
    internal CacheQueryHashCodeCalculator() {
    }

    public static int CalculateHashCode(Expression e) {
      var visitor = new CacheQueryHashCodeCalculator();
      return visitor.GetExpressionHashCode(e);
    }
    protected override int GetHashCodeConstant(ConstantExpression e) {
      // The proxy test comes first, in the same order as the comparer.
      var eqp = e.Value as EntityQueryProxy;
      if (eqp != null) {
        return eqp.EntityType.GetHashCode();
      }
      var eq = e.Value as EntityQuery;
      if (eq != null) {
        return eq.ElementType.GetHashCode();
      }
      return base.GetHashCodeConstant(e);
    }
  }
}
