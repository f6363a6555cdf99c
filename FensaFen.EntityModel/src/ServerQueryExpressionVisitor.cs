/*
 * Builds on the base localizing visitor. The constructor registers a mapping from EntityQuery<> to
 * EntityQueryProxy<> with the inherited TypeTranslator. VisitConstant swaps query constants for
 * proxies, and VisitCall inspects each call before handing it to the base. The Skip and Take flags
 * are only ever set to true, so they stay set for every tree that one instance visits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;

using FensaFen.Linq;
using FensaFen.Core.Composition;


namespace FensaFen.EntityModel {
  /// <summary>Replaces each EntityQuery constant in the query structure with its proxy
  /// and records whether the query uses Skip or Take.
  /// </summary>
  internal class ServerQueryExpressionVisitor : LocalizingExpressionVisitor {

    public ServerQueryExpressionVisitor() {
      this.TypeTranslator.AddMapping(typeof(EntityQuery<>), typeof(EntityQueryProxy<>));
    }

    protected override Expression VisitConstant(ConstantExpression ce) {
      var query = ce.Value as EntityQuery;
      if (query != null) {
        var ce2 = Expression.Constant(query.Proxy);
        return ce2;
      } else {
        return base.VisitConstant(ce);
      }
    }

    protected override Expression VisitCall(MethodCallExpression mce, Expression objectExpr, IEnumerable<Expression> argExpressions) {
      var mi = mce.Method;
      // Matching is by method name only, so a method named Skip or Take on any declaring type sets
      // the flag.
      if (mi.Name.Equals("Skip")) this.UsesSkip = true;
      if (mi.Name.Equals("Take")) this.UsesTake = true;
      if (mi.Name.Equals("Contains") && mi.DeclaringType == typeof(Enumerable)) {
        var ce1 = argExpressions.First() as ConstantExpression;
        // Only a first argument that is a constant holding an array is rejected; other argument
        // forms go on to the base visitor.
        if (ce1 != null && ce1.Value.GetType().IsArray) {
          throw new InvalidOperationException("DevForce does not support 'Contains' for array types.  Try converting the array to a List<T> with the Linq ToList() method.");
        }
      }
      return base.VisitCall(mce, objectExpr, argExpressions);
    }

    public bool UsesSkip { get; private set; }
    public bool UsesTake { get; private set; }
  }

}
