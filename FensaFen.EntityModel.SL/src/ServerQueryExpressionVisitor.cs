using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.EntityModel.Core;
using FensaFen.EntityModel;
using FensaFen.Core.Queries;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Walks the queryExpression tree, translating entity and query structures to 
  /// proxies where necessary to serialize the expression. 
  /// </summary>
  internal class ServerQueryExpressionVisitor : FensaFen.Linq.LocalizingExpressionVisitor {
    public ServerQueryExpressionVisitor() {
      // Reconstructing EntityQuery<T> can fail because it requires more arguments for serialization than are available.
      // so replace instances of EntityQuery<T> with EntityQueryProxy<T> which doesn't have the same requirements
      this.TypeTranslator.AddMapping(typeof(EntityQuery<>), typeof(EntityQueryProxy<>));
    }

    public bool UsesSkip { get; private set; }
    public bool UsesTake { get; private set; }

    /// <summary>
    /// Visits ConstantExpression and checks if it is an EntityQuery;
    /// such objects might be serialized to the server so they must be replaced by a serializable representation
    /// </summary>
    protected override Expression VisitConstant(ConstantExpression ce) {
      // An embedded query is replaced by its proxy constant so the tree can be serialized.
      var query = ce.Value as EntityQuery;
      if (query != null) {
        var st = Expression.Constant(query.Proxy);
        return st;
      }
      return base.VisitConstant(ce);
    }

    /// <summary>
    /// Visits MethodCallExpressions to block Array Constants in calls to System.Linq.Enumerable.Contains and
    /// checks whether "Skip" or "Take" are being called and raises the corresponding flags.
    /// </summary>
    protected override Expression VisitCall(MethodCallExpression mce, Expression objectExpr, IEnumerable<Expression> argExpressions) {
      var method = mce.Method;
      // Matching by name alone flags any method called Skip or Take, not only the Queryable ones.
      if (method.Name.Equals("Skip")) {
        UsesSkip = true;
      } else if (method.Name.Equals("Take")) {
        UsesTake = true;
      } 
      
      if (method.Name.Equals("Contains") && method.DeclaringType == typeof(System.Linq.Enumerable)) {
        // Contains is only supported on List<T> not Array<T> since we cannot set the concrete type on an Array through reflection.
        var cEx = argExpressions.First() as ConstantExpression;
        // Only a constant array as the first argument is rejected; a list or a non-constant source
        // passes through.
        if (cEx != null && cEx.Value.GetType().IsArray) {
          throw new System.InvalidOperationException("DevForce does not support 'Contains' for array types.  Try converting the array to a List<T> with the Linq ToList() method.");
        }
      }
      return base.VisitCall(mce, objectExpr, argExpressions);
    }

  }
}
