/*
 * Rewrites an expression tree so that one chosen constant object is replaced by another, leaving
 * every other node to the base visitor.
 */
using System.Linq.Expressions;
using FensaFen.Linq;

namespace FensaFen.EntityModel.Edm {
  internal class ConstantTransformVisitor : TransformExpressionVisitor {
    private object _initialConstant;
    private object _transformConstant;

    public ConstantTransformVisitor(object initialConstant, object transformConstant) {
      _initialConstant = initialConstant;
      _transformConstant = transformConstant;
    }

    protected override Expression VisitConstant(ConstantExpression ce) {
      // Uses reference comparison, so only the very object passed to the constructor matches; the
      // replacement node still goes through the base visitor.
      if (ce.Value == _initialConstant ) {
        ce = Expression.Constant(_transformConstant);
      }
      return base.VisitConstant(ce);
    }
  }
}
