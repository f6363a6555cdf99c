/*
 * Walks a LINQ query expression and gathers the navigation paths it uses, starting from a given
 * root client CLR type, into a NavigationSet. Each visited node is pushed on an expression stack
 * and marked out of scope once its visit returns. A member access whose property type is an
 * IEntity, or a collection of them, records that property on its parent node's item and pushes
 * that item on a property stack. When the node that owns the top property item finishes, the
 * stacked properties become one path in the set.
 */
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Reflection;
using FensaFen.Linq;
using System;
using System.Diagnostics;
using System.Linq.Expressions;

namespace FensaFen.EntityModel.Edm {

  internal class NavigationPropertyExpressionVisitor : FensaFen.Linq.ExpressionVisitor {

    private NavigationPropertyExpressionVisitor(Type rootClientClrType) {

      _rootType = rootClientClrType;
      _navigationSet = new NavigationSet(rootClientClrType);
      // The sentinel gives the outermost expression a parent item, so the parent lookup in
      // VisitMemberAccess has an entry to find.
      _exprStack.Push(new ExpressionItem(SentinalExpr));

    }

    [DebuggerNonUserCode]
    public static NavigationSet GetNavigationSet(Type rootClientClrType, Expression expr) {

      var visitor = new NavigationPropertyExpressionVisitor(rootClientClrType);

      // Failures are not rethrown: the message, plus any inner exception message, is stored in the
      // returned set's ErrorMessage, so callers must check it instead of catching.
      try {
        // Get all navigation paths.
        visitor.Visit(expr);
      } catch (System.Exception ex) {

        var msg = ex.Message;
        if (ex.InnerException != null) msg += " - inner: " + ex.InnerException.Message;

        visitor._navigationSet.ErrorMessage = msg;
      }

      return visitor._navigationSet;
    }

    [DebuggerStepThrough]
    protected override Expression VisitExpressionCore(Expression e) {

      _exprStack.Push(new ExpressionItem(e));
      e = base.VisitExpressionCore(e);
      var exprItem = _exprStack.Pop();
      exprItem.IsInScope = false;

      if (_propertyStack.Count > 0) {
        var propInfo = _propertyStack.Peek();
        // This matches once the node that owns the top property entry has been fully visited; for
        // x.Customer.Orders the stack then yields Customer before Orders, from root to leaf.
        if (propInfo.Expression == e) {
          ProcessPropertyStack(_rootType);
        }
      }

      return e;
    }

    [DebuggerStepThrough]
    protected override Expression VisitCall(MethodCallExpression mce,
        Expression objectExpr, IEnumerable<Expression> argExpressions) {

      // Only the outermost Queryable call is checked; the flag stays set while its arguments are
      // visited, so nested Queryable calls, projections included, pass through.
      if (!_inSubquery && mce.Method.DeclaringType == typeof(Queryable)) {

        var methodName = mce.Method.Name;
        if (methodName == "Select" || methodName == "SelectMany" 
            || methodName == "GroupBy")
          throw new InvalidOperationException("Cannot invert - root level projection");

        _inSubquery = true;
        var result = base.VisitCall(mce, objectExpr, argExpressions);
        _inSubquery = false;
        return result;
      }

      return base.VisitCall(mce, objectExpr, argExpressions);
    }

    protected override Expression VisitMemberAccess(MemberExpression me, Expression expr) {

      var pi = me.Member as PropertyInfo;

      if (pi != null) {

        var pit = pi.PropertyType;

        var isNavProp = typeof(IEntity).IsAssignableFrom(pit);

        if (!isNavProp) {
          var elType = TypeFns.GetElementType(pit);
          isNavProp = (elType != null && typeof(IEntity).IsAssignableFrom(elType));
        }

        if (isNavProp) {

          // Index 0 is this member access's own item, pushed in VisitExpressionCore; index 1 is
          // its parent, which takes the property and becomes the property-stack entry.
          var exprInfo = _exprStack.ElementAt(1);
          exprInfo.ChildProperty = pi;
          _propertyStack.Push(exprInfo);
        }
      }

      return base.VisitMemberAccess(me, expr);
    }

    protected override Expression VisitConstant(ConstantExpression ce) {

      // A second ObjectQuery constant anywhere in the tree means two query roots, and no single
      // inverted path can be built.
      if (typeof(ObjectQuery).IsAssignableFrom(ce.Type)) {

        _objectQueryCount++;

        if (_objectQueryCount > 1)
          throw new InvalidOperationException("Unable to invert query with multiple roots");
      }

      return base.VisitConstant(ce);
    }

    #region Helper Methods

    private void ProcessPropertyStack(Type exprRootType) {

      var navPath = _propertyStack.Select(ei => ei.ChildProperty);

      var navPathParts = NavigationPath.BuildNavigationPath(exprRootType, navPath);

      // A null result means the properties do not chain from the root type; the message lists each
      // property's declaring type and name.
      if (navPathParts == null) {

        var msg = navPath
          .Select(pi => "\nType: " + pi.DeclaringType + "  Property: " + pi.Name)
          .Aggregate((r, a) => r + a);

        throw new InvalidOperationException("Unable to construct inverted path for:" + msg);
      }

      _navigationSet.Add(navPathParts);

      // Drops entries whose expressions have finished visiting, and stops at the first entry whose
      // expression is still being visited.
      while (_propertyStack.Count > 0) {
        if (_propertyStack.Peek().IsInScope) return; ;
        _propertyStack.Pop();
      }
    }

    #endregion  

    private static Expression SentinalExpr = Expression.New(typeof(object));

    private bool _inSubquery;
    private int _objectQueryCount;
    private Stack<ExpressionItem> _exprStack = new Stack<ExpressionItem>();
    private Stack<ExpressionItem> _propertyStack = new Stack<ExpressionItem>();
    private Type _rootType;
    private NavigationSet _navigationSet;

    /// <summary>
    /// Stack entry for one expression under visit; IsInScope turns false when its visit returns,
    /// and ChildProperty holds the navigation property reached by a member access directly beneath
    /// it.
    /// </summary>
    internal class ExpressionItem {

      public ExpressionItem(Expression expr) {
        Expression = expr;
        IsInScope = true;
        ChildProperty = null;
      }

      public Expression Expression { get; private set; }
      public bool IsInScope { get; set; }
      public PropertyInfo ChildProperty { get; set; }
    }
  };

}
