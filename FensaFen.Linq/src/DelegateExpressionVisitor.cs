/*
 * Keeps a per-ExpressionType map of VisitorDelegate handlers and a replaceable fallback handler.
 * GetDelegate returns the handler set for a node type, or else the fallback, which at first
 * returns the node unchanged. SetDelegate replaces any earlier handler for that type.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace FensaFen.Linq {
  /* a variation of ExpressionVisitor which uses Delegates to process Expression nodes rather than virtual methods */
  
  internal class DelegateExpressionVisitor : ExpressionVisitor {

    public delegate Expression VisitorDelegate(Expression e, params object[] subexpressions);

    private VisitorDelegate _DefaultDelegate;
    private Dictionary<ExpressionType, VisitorDelegate> _DelegateMap = new Dictionary<ExpressionType, VisitorDelegate>();

    public DelegateExpressionVisitor() {
      _DefaultDelegate = VisitExpressionBase;
    }

    public VisitorDelegate GetDelegate(ExpressionType pExpressionType) {
      VisitorDelegate value;
      if (_DelegateMap.TryGetValue(pExpressionType, out value)) {
        return value;
      } else {
        // Unmapped types get whatever fallback is current when this is called, so a later change
        // to DefaultDelegate affects them too.
        return DefaultDelegate;
      }
    }

    public void SetDelegate(ExpressionType pExpressionType, VisitorDelegate pDelegate) {
      _DelegateMap[pExpressionType] = pDelegate;
    }

    public VisitorDelegate DefaultDelegate {
      get { return _DefaultDelegate; }
      set { _DefaultDelegate = value; }
    }
    
    private Expression VisitExpressionBase(Expression expr, params Object[] subexpressions) {
      return expr;
    }

  }


}
