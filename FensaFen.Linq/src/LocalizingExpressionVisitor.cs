/*
 * Replaces each subtree that reaches no lambda parameter and no IQueryable constant with a
 * ConstantExpression holding that subtree's evaluated value. Visit first runs the nested capture
 * visitor over the whole tree to collect those subtrees. The transform pass then checks each node
 * against that set and, on a match, compiles and runs the subtree and visits the resulting
 * constant instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;

namespace FensaFen.Linq {
  // LocalizingExpressionVisitor - special purpose expression visitory to find local expression not under an IQueryable 
  
  internal class LocalizingExpressionVisitor : TransformExpressionVisitor {

    private HashSet<Expression> _localExpressionSet;
    
    public LocalizingExpressionVisitor() {
      _localExpressionSet = new HashSet<Expression>();
    }

    /// <summary>
    /// The set is rebuilt on every call, so one instance can be reused across several trees.
    /// </summary>
    public override Expression Visit(Expression expr) {
      _localExpressionSet = CaptureLocalExpressionVisitor.GetLocalExpressions(expr);
      return base.Visit(expr);
    }

    protected override Expression VisitExpressionCore(Expression expr) {
      if (expr == null) return null;
      if (IsLocalExpression(expr)) {
        var replaced = MakeLocal(expr);
        return base.VisitExpressionCore(replaced);
      }
      return base.VisitExpressionCore(expr);
    }
    
    private bool IsLocalExpression(Expression exp) {
      return (_localExpressionSet.Contains(exp));
    }

    private class CaptureLocalExpressionVisitor : ExpressionVisitor {

      public static HashSet<Expression> GetLocalExpressions(Expression expression) {
        var v = new CaptureLocalExpressionVisitor();
        return v.GetExpressions(expression);
      }

      private CaptureLocalExpressionVisitor() {
      }
      
      private bool _isRemote;
      private HashSet<Expression> _localExpressions;

      private HashSet<Expression> GetExpressions(Expression expression) {
        _localExpressions = new HashSet<Expression>();
        _isRemote = false;
        Visit(expression);
        return _localExpressions;
      }
      protected override Expression VisitExpressionCore(Expression expression) {
        if (expression == null) { return null; };
        var wasRemote = _isRemote;
        switch (expression.NodeType) {
          case ExpressionType.Constant:
            var ce = expression as ConstantExpression;
            if (ce.Value is IQueryable) {
              _isRemote = true;
            };
            break;
          default:
            _isRemote = false;
            base.VisitExpressionCore(expression);
            // Once the base call has walked the children, a node none of whose descendants set the
            // flag counts as local. Lambda, New and Quote nodes are the exceptions: they stay in
            // place, while their local children are still collected on their own.
            if (!_isRemote && expression.NodeType != ExpressionType.Lambda && expression.NodeType != ExpressionType.New && expression.NodeType != ExpressionType.Quote) {
              _localExpressions.Add(expression);
            };
            break;
        };
        // Re-applies a flag set by an earlier sibling, so the parent sees remote if any child was.
        // For example, x.A on a parameter x stays in place, while y.B on a closure constant y
        // becomes local.
        _isRemote |= wasRemote;
        return expression;
      }

      protected override Expression VisitParameter(ParameterExpression p) {
        _isRemote = true;
        return p;
      }
    }

    protected virtual Expression MakeLocal(Expression e) {
      var replacement = e;
      if (replacement.Type.IsValueType) {
        replacement = Expression.Convert(replacement, typeof(object));
      }
      return ConstantizeExpression(replacement, e.Type);
    }


    private static ConstantExpression ConstantizeExpression(Expression expression, Type type) {
          var objExpr = Expression.Convert(expression, typeof(object));
          var objFuncExpr = Expression.Lambda(objExpr);
          var func = (Func<object>)objFuncExpr.Compile();
          var constantValue = func.Invoke();
          // The constant keeps the original expression's type, so parent nodes still type-check.
          // Any exception thrown while the subtree is evaluated propagates out of the visit.
          return Expression.Constant(constantValue, type);
    }
  }
}
