/*
 * Rewrites an expression tree so that each subtree computable without a lambda parameter or a
 * queryable constant is evaluated once and replaced by a constant. Visit first runs the nested
 * capture visitor over the whole tree to collect those subtrees, then lets the base transform walk
 * the tree while VisitExpressionCore swaps matching nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace FensaFen.Linq {

  internal class LocalizingExpressionVisitor : TransformExpressionVisitor {

    private HashSet<Expression> _localExpressionSet;

    public LocalizingExpressionVisitor() {
      _localExpressionSet = new HashSet<Expression>();
    }


    public override Expression Visit(Expression expr) {
      _localExpressionSet = CaptureLocalExpressionVisitor.GetLocalExpressions(expr);
      return base.Visit(expr);
    }

    protected override Expression VisitExpressionCore(Expression expr) {
      if (expr == null) return null;
      // A captured node is compiled and run here, and only the resulting constant is visited
      // further. For example, the closure field read limit in x => x.Age > limit becomes a
      // constant holding limit's current value.
      if (IsLocalExpression(expr)) {
        Expression localized = MakeLocal(expr);
        return base.VisitExpressionCore(localized);
      }
      return base.VisitExpressionCore(expr);
    }

    private bool IsLocalExpression(Expression exp) {
      return this._localExpressionSet.Contains(exp);
    }

    /// <summary>
    /// Value types are boxed so the compiled delegate can be a Func&lt;object&gt;. The constant
    /// keeps e.Type, so parents still see int, not object.
    /// </summary>
    protected virtual Expression MakeLocal(Expression e) {
      Expression converted = e;
      if (converted.Type.IsValueType) {
        converted = Expression.Convert(converted, typeof(object));
      }
      return ConstantizeExpression(converted, e.Type);
    }

    private static ConstantExpression ConstantizeExpression(Expression expression, Type type) {

      var unary = Expression.Convert(expression, typeof(object));
      var lambda = Expression.Lambda(unary);

      var func = (Func<object>)lambda.Compile();
      var evaled = func.Invoke();

      return Expression.Constant(evaled, type);

    }

    /// <summary>
    /// Marks a node local when nothing under it is a parameter or an IQueryable constant. Each
    /// non-constant node clears _isRemote, visits its children and reads the flag, then ORs back
    /// its entry value so an earlier remote sibling still reaches the parent.
    /// </summary>
    private class CaptureLocalExpressionVisitor : ExpressionVisitor {

      private bool _isRemote;
      private HashSet<Expression> _localExpressions;

      public static HashSet<Expression> GetLocalExpressions(Expression expression) {
        CaptureLocalExpressionVisitor v = new CaptureLocalExpressionVisitor();
        return v.GetExpressions(expression);
      }

      private CaptureLocalExpressionVisitor() {
      }

      private HashSet<Expression> GetExpressions(Expression expression) {
        _localExpressions = new HashSet<Expression>();
        _isRemote = false;
        Visit(expression);
        return _localExpressions;
      }
      protected override Expression VisitExpressionCore(Expression expression) {
        if (expression == null) return null;
        var withinRemote = _isRemote;
        switch (expression.NodeType) {
          case ExpressionType.Constant:
            var ce = expression as ConstantExpression;
            if (ce.Value is System.Linq.IQueryable) {
              _isRemote = true;
            }
            break;
          default:
            _isRemote = false;
            base.VisitExpressionCore(expression);
            if (!_isRemote) {
              // Lambda, New and Quote nodes stay as expressions, though their local parts can
              // still be folded.
              if (expression.NodeType != ExpressionType.Lambda && expression.NodeType != ExpressionType.New &&
                  expression.NodeType != ExpressionType.Quote) {
                _localExpressions.Add(expression);
              }
            }
            break;
        }
        _isRemote = _isRemote || withinRemote;
        return expression;
      }

      protected override Expression VisitParameter(ParameterExpression p) {
        _isRemote = true;
        return p;
      }
    }
  }
}
