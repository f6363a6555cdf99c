using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Linq;

namespace FensaFen.EntityModel.Edm {
  /// <summary>
  /// Replaces a Queryable element operator (First, Single and their OrDefault forms, with or
  /// without a predicate) with FirstOrDefault, so the data source returns one item at most.
  /// </summary>
  internal class FirstOrDefaultVisitor : TransformExpressionVisitor {
    private static readonly string[] ElementOperatorNames = { "First", "Single", "SingleOrDefault" };

    protected override Expression VisitCall(MethodCallExpression mce, Expression objectExpr, IEnumerable<Expression> argExpressions) {
      var method = mce.Method;
      if (method.DeclaringType == typeof(Queryable) && ElementOperatorNames.Contains(method.Name)) {
        var args = argExpressions.ToArray();
        var firstOrDefault = typeof(Queryable).GetMethods()
          .Single(m => m.Name == "FirstOrDefault" && m.GetParameters().Length == args.Length)
          .MakeGenericMethod(method.GetGenericArguments());
        return Expression.Call(firstOrDefault, args);
      }
      return base.VisitCall(mce, objectExpr, argExpressions);
    }
  }
}
