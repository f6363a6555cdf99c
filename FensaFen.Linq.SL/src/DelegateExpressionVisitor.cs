using System.Collections.Generic;
using System.Linq.Expressions;


namespace FensaFen.Linq {
  /// <summary>
  /// Generic ExpressionVisitor that can be used to traverse expression trees without needing
  /// to either write new visitors or to add lots of new code to an existing expression visitor.
  /// </summary>
  internal class DelegateExpressionVisitor : ExpressionVisitor {
    /// <summary>
    /// A delegate for performing the subexpression visit and returning a result expression.
    /// 
    /// <para>
    /// Ideally, this could be a method group conversion type instead of a custom delegate, but unfortunately there
    /// is not recognized convertibility between delegate types that have the same signature but different names.
    /// </para>
    /// </summary>
    /// <param name="e">
    /// The current expression to visit.
    /// </param>
    /// <param name="subexpressions">
    /// The subexpressions to be visited.
    /// </param>
    public delegate Expression VisitorDelegate(Expression e, params object[] subexpressions);

    /// <summary>
    /// By default every expression is returned unchanged and its subexpressions are ignored.
    /// </summary>
    public DelegateExpressionVisitor() {
      fDefaultDelegate = new VisitorDelegate(VisitExpressionBase);
    }

    private VisitorDelegate fDefaultDelegate;
    private Dictionary<ExpressionType, VisitorDelegate> fDelegateMap = new Dictionary<ExpressionType, VisitorDelegate>();

    /// <summary>
    /// The fallback reads DefaultDelegate at call time. Replacing it later affects every type that
    /// has no mapping.
    /// </summary>
    public VisitorDelegate GetDelegate(ExpressionType pExpressionType) {
      VisitorDelegate lDelegate;
      if (fDelegateMap.TryGetValue(pExpressionType, out lDelegate)) {
        return lDelegate;
      }
      else {
        return this.DefaultDelegate;
      }
    }

    /// <summary>
    /// A later call replaces the earlier mapping. A stored null is returned as null instead of
    /// falling back to DefaultDelegate.
    /// </summary>
    public void SetDelegate(ExpressionType pExpressionType, VisitorDelegate pDelegate) {
      fDelegateMap[pExpressionType] = pDelegate;
    }

    /// <summary>
    /// Setter or getter for the delegate that will be used if none is explicitly defined
    /// for a particular ExpressionType.  Defaults initially to a delegate performing the same
    /// function as VisitExpressionBase.
    /// </summary>
    public VisitorDelegate DefaultDelegate {
      get {
        return this.fDefaultDelegate;
      }
      set {
        this.fDefaultDelegate = value;
      }
    }

    private Expression VisitExpressionBase(Expression expr, params object[] subexpressions) {
      return expr;
    }




  }
}
