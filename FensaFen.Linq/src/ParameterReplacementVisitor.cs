/*
 * Rewrites an expression tree so that any parameter found as a key in ParameterMap is replaced by
 * its mapped parameter, while the rest of the tree is handled as in the base visitor.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace FensaFen.Linq {
  class ParameterReplacementVisitor : TransformExpressionVisitor {
    public ParameterReplacementVisitor() {
      ParameterMap = new Dictionary<ParameterExpression, ParameterExpression>();
    }

    public Dictionary<ParameterExpression, ParameterExpression> ParameterMap { get; private set; }

    /// <summary>
    /// Replaces the base VisitParameter outright, so unmapped parameters are returned as they are
    /// and are not type-translated.
    /// </summary>
    protected override Expression VisitParameter(ParameterExpression pe) {
      ParameterExpression newPe;
      if (ParameterMap.TryGetValue(pe, out newPe)) {
        return newPe;
      } else {
        return pe;
      }
    }

  }
}
