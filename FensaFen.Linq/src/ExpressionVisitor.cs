using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace FensaFen.Linq {

  /// <summary>
  /// Traverses an expression and executes <c>VisitXxx</c> methods on it.
  /// </summary>
  /// <remarks>
  /// This implementation is meant to be overridden to affect the traversing
  /// of the expression and enable "rebuilding". It is based loosely on the
  /// ExpressionVisitor that will be present in .Net 4.0.
  /// </remarks>
  public class ExpressionVisitor  {
    /// <summary>
    /// Flag that causes an expression visitor to log itself when it is used.
    /// </summary>
    public static bool Debugging { get; set; }

    /// <summary>
    /// The log is kept per instance and only grows; a reused visitor keeps earlier output.
    /// </summary>
    StringBuilder _Log = new StringBuilder();
    /// <summary>
    /// Tracks nesting only while logging; it is not changed when logging is off.
    /// </summary>
    int _Depth;

    /// <summary>
    /// Default ctor; logs when debugging flag is set.
    /// </summary>
    public ExpressionVisitor() {
      // The static flag is read once at construction, so changing it later does not affect
      // existing visitors.
      if (Debugging) {
        LogBefore = true;
        LogAfter = true;
      } 
    }

    /// <summary>
    /// Returns a log of the expression.
    /// </summary>
    /// <param name="e">Expression to log</param>
    /// <returns>A string containing the expression log</returns>
    public static String GetLog(Expression e) {
      // Only before-visit lines are logged, giving one line per node in visit order.
      var exprVisitor = new ExpressionVisitor {
        LogBefore = true,
        LogAfter = false
      };
      exprVisitor.Visit(e);
      return exprVisitor.Log;
    }

    /// <summary>
    /// Current depth of the visitor.
    /// </summary>
    public int Depth {
      get { return _Depth; }
    }

    /// <summary>
    /// Log visited expressions before the visit.
    /// </summary>
    public bool LogBefore { get; set; }

    /// <summary>
    /// Log visited expressions after the visit.
    /// </summary>
    public bool LogAfter { get; set; }

    /// <summary>
    /// Does the visitor log at all.
    /// </summary>
    public bool LoggingEnabled {
      get { return LogBefore || LogAfter; }
    }

    /// <summary>
    /// Text log of the expressions visited.
    /// </summary>
    public String Log { get { return _Log.ToString(); } }

    /// <summary>
    /// Exposed visitor method.
    /// </summary>
    /// <param name="expr">The expression to be visited.</param>
    /// <returns>Original expression to do "visitor" work in subtypes.</returns>
    public virtual Expression Visit(Expression expr) {
      // Overriding this changes only the outermost call; nested nodes go through VisitExpression
      // directly.
      return VisitExpression(expr);
    }

    /// <summary>
    /// Primary visitor method. The nulls check is here, so the value returned should be
    /// checked in all cases, because it could be null.
    /// </summary>
    /// <param name="expr">The expression to be visited.</param>
    /// <returns>Original expression to do "visitor" work in subtypes.</returns>
    protected Expression VisitExpression(Expression expr) {
      // Null children, such as the object of a static call, pass through so callers need not check
      // first.
      if (expr == null) {
        return expr;
      }

      if (LoggingEnabled) {
        if (LogBefore) {
          ShowExpression(expr, true);
        }
        // Depth is raised around the core visit so children log one indent level deeper than their
        // parent.
        _Depth++;
        // The after log shows the expression returned by the core visit, which may differ from the
        // one logged before.
        expr = VisitExpressionCore(expr);
        _Depth--;
        if (LogAfter) {
          ShowExpression(expr, false);
        }
      }
      else {
        // Without logging the depth counter stays at zero.
        expr = VisitExpressionCore(expr);
      }

      return expr;
    }

    /// <summary>
    /// Primary member binding visitor method. The nulls check is here, so the value returned should be
    /// checked in all cases, because it could be null.
    /// </summary>
    /// <param name="binding">The member binding to be visited.</param>
    /// <returns>Original member binding to do "visitor" work in subtypes.</returns>
    protected MemberBinding VisitBinding(MemberBinding binding) {
      if (binding == null) {
        return binding;
      }

      // Same structure as VisitExpression, so bindings log at the same indent as the nested
      // expressions.
      if (LoggingEnabled) {
        if (LogBefore) {
          ShowBinding(binding, true);
        }
        _Depth++;
        binding = VisitBindingCore(binding);
        _Depth--;
        if (LogAfter) {
          ShowBinding(binding, false);
        }
      }
      else {
        binding = VisitBindingCore(binding);
      }

      return binding;
    }

    /// <summary>
    /// Virtual core entry method to begin a visit.
    /// </summary>
    /// <remarks> 
    /// Index traversal options.
    /// Items that aren't currently being exercised, but target frameworks and composition
    /// require some expression coverage:
    ///   ExpressionType.ArrayLength            UnaryExpression
    ///   ExpressionType.Coalesce               BinaryExpression : IfDefault
    ///   ExpressionType.Convert                UnaryExpression : User defined conversion
    ///   ExpressionType.ConvertChecked         UnaryExpression : User defined checked conversion
    ///   ExpressionType.Invoke                 InvocationExpression
    ///   ExpressionType.ListInit               ListInitExpression
    ///   ExpressionType.MemberInit             MemberInitExpression
    ///   ExpressionType.Negate                 UnaryExpression : Arithmetic negation
    ///   ExpressionType.New                    NewExpression
    ///   ExpressionType.NewArrayBounds         NewArrayExpression
    ///   ExpressionType.NewArrayInit           NewArrayExpression
    ///   ExpressionType.Quote                  UnaryExpression
    ///   ExpressionType.TypeAs                 UnaryExpression
    ///   ExpressionType.UnaryPlus              UnaryExpression : Unary plus
    /// </remarks>
    /// <param name="e">The expression being visited.</param>
    /// <returns>Original expression to do "visitor" work in subtypes.</returns>
    protected virtual Expression VisitExpressionCore(Expression e) {
      // Kept as a second guard for subclasses that call this method directly.
      if (e == null) {
        return null;
      }

      switch (e.NodeType) {
        case ExpressionType.Add:
        case ExpressionType.AddChecked:
        case ExpressionType.And:
        case ExpressionType.AndAlso:
        case ExpressionType.ArrayIndex:
        case ExpressionType.Coalesce:
        case ExpressionType.Divide:
        case ExpressionType.Equal:
        case ExpressionType.ExclusiveOr:
        case ExpressionType.GreaterThan:
        case ExpressionType.GreaterThanOrEqual:
        case ExpressionType.LeftShift:
        case ExpressionType.LessThan:
        case ExpressionType.LessThanOrEqual:
        case ExpressionType.Modulo:
        case ExpressionType.Multiply:
        case ExpressionType.MultiplyChecked:
        case ExpressionType.NotEqual:
        case ExpressionType.Or:
        case ExpressionType.OrElse:
        case ExpressionType.Power:
        case ExpressionType.RightShift:
        case ExpressionType.Subtract:
        case ExpressionType.SubtractChecked: {
            // Children are visited before the node's own method, so overrides receive
            // already-visited operands.
            var be = (BinaryExpression)e;
            var leftExpr = VisitExpression(be.Left);
            var rightExpr = VisitExpression(be.Right);
            return VisitBinary(be, leftExpr, rightExpr);
          }
        case ExpressionType.ArrayLength:
        case ExpressionType.Convert:
        case ExpressionType.ConvertChecked:
        case ExpressionType.Negate:
        case ExpressionType.NegateChecked:
        case ExpressionType.Not:
        case ExpressionType.Quote:
        case ExpressionType.TypeAs:
        case ExpressionType.UnaryPlus: {
            var ue = (UnaryExpression)e;
            var operandExpr = VisitExpression(ue.Operand);
            return VisitUnary(ue, operandExpr);
          }
        case ExpressionType.TypeIs: {
            var tie = (TypeBinaryExpression)e;
            var objectExpr = VisitExpression(tie.Expression);
            return VisitTypeIs(tie, objectExpr);
          }
        case ExpressionType.ListInit: {
            var lie = (ListInitExpression)e;
            var newExpr = VisitExpression(lie.NewExpression);
            var initializers = VisitInitializers(lie.Initializers);
            return VisitListInit(lie, newExpr, initializers);
          }
        case ExpressionType.MemberAccess: {
            var me = (MemberExpression)e;
            // The instance may be null for static members; VisitExpression returns null for it.
            var expr = VisitExpression(me.Expression);
            return VisitMemberAccess(me, expr);
          }
        case ExpressionType.MemberInit: {
            var mie = (MemberInitExpression)e;
            var newExpr = VisitExpression(mie.NewExpression);
            var bindings = VisitBindings(mie.Bindings);
            return VisitMemberInit(mie, newExpr, bindings);
          }
        case ExpressionType.Call: {
            var mce = (MethodCallExpression)e;
            // Object is null for static calls and passes through as null.
            var objectExpr = VisitExpression(mce.Object);
            var argExprs = VisitExpressions(mce.Arguments);
            return VisitCall(mce, objectExpr, argExprs);
          }
        case ExpressionType.Lambda: {
            var le = (LambdaExpression)e;
            // The body is visited before the parameters, so parameters are logged after the body.
            var expr = VisitExpression(le.Body);
            var paramExprs = VisitExpressions(le.Parameters);
            return VisitLambda(le, expr, paramExprs);
          }
        case ExpressionType.New: {
            var ne = (NewExpression)e;
            var argExprs = VisitExpressions(ne.Arguments);
            return VisitNew(ne, argExprs);
          }
        case ExpressionType.NewArrayInit:
        case ExpressionType.NewArrayBounds: {
            var nae = (NewArrayExpression)e;
            var exprs = VisitExpressions(nae.Expressions);
            return VisitNewArray(nae, exprs);
          }
        // Constants and parameters are leaves and get no child visits.
        case ExpressionType.Constant:
          return VisitConstant((ConstantExpression)e);
        case ExpressionType.Parameter:
          return VisitParameter((ParameterExpression)e);
        case ExpressionType.Conditional: {
            var ce = (ConditionalExpression)e;
            var testExpr = VisitExpression(ce.Test);
            var ifTrueExpr = VisitExpression(ce.IfTrue);
            var ifFalse = VisitExpression(ce.IfFalse);
            return VisitConditional(ce, testExpr, ifTrueExpr, ifFalse);
          }
      }

      // Any node type not listed, such as Invoke, ends the visit with this exception: subclasses
      // rebuild or serialize nodes from their visited children, and Invoke has no handler for that.
      throw new Exception("Unknown Expression type: " + e);
    }

    /// <summary>
    /// Visits a binary expression.
    /// </summary>
    /// <param name="be">The expression being visited.</param>
    /// <param name="leftExpr">The already-visited left expression.</param>
    /// <param name="rightExpr">The already-visited right expression.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitBinary(BinaryExpression be, Expression leftExpr, Expression rightExpr) {
      // Each Visit method returns the original node and drops the visited children, so the base
      // class never rebuilds; a subclass that rewrites must build a new node from the passed
      // children.
      return be;
    }

    /// <summary>
    /// Visits a type binary expression.
    /// </summary>
    /// <param name="tbe">The expression being visited.</param>
    /// <param name="expr">The already-visited left expression.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitTypeIs(TypeBinaryExpression tbe, Expression expr) {
      return tbe;
    }

    /// <summary>
    /// Visits a unary expression.
    /// </summary>
    /// <param name="ue">The expression being visited.</param>
    /// <param name="operandExpr">The already-visited left expression.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitUnary(UnaryExpression ue, Expression operandExpr) {
      return ue;
    }

    /// <summary>
    /// Visits a parameter expression.
    /// </summary>
    /// <param name="pe">The expression being visited.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitParameter(ParameterExpression pe) {
      return pe;
    }

    /// <summary>
    /// Visits a constant expression.
    /// </summary>
    /// <param name="ce">The expression being visited.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitConstant(ConstantExpression ce) {
      return ce;
    }

    /// <summary>
    /// Visits a new array expression.
    /// </summary>
    /// <param name="nae">The expression being visited.</param>
    /// <param name="expressions">The already-visited expression components.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitNewArray(NewArrayExpression nae, IEnumerable<Expression> expressions) {
      return nae;
    }

    /// <summary>
    /// Visits a new expression.
    /// </summary>
    /// <param name="ne">The expression being visited.</param>
    /// <param name="argExpressions">The already-visited argument expressions.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitNew(NewExpression ne, IEnumerable<Expression> argExpressions) {
      return ne;
    }

    /// <summary>
    /// Visits a lambda expression.
    /// </summary>
    /// <param name="le">The expression being visited.</param>
    /// <param name="expr">The already-visited expression.</param>
    /// <param name="parameterExpressions">The already-visited parameter expressions.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitLambda(LambdaExpression le, Expression expr, IEnumerable<ParameterExpression> parameterExpressions) {
      return le;
    }

    /// <summary>
    /// Visits a call expression.
    /// </summary>
    /// <param name="mce">The expression being visited.</param>
    /// <param name="objectExpr">The already-visited object expression.</param>
    /// <param name="argExpressions">The already-visited argument expressions.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitCall(MethodCallExpression mce, Expression objectExpr, IEnumerable<Expression> argExpressions) {
      return mce;
    }

    /// <summary>
    /// Visits a member initialization expression.
    /// </summary>
    /// <param name="mie">The expression being visited.</param>
    /// <param name="newExpr">The already-visited new expression.</param>
    /// <param name="bindings">The already-visited bindings list.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitMemberInit(MemberInitExpression mie, Expression newExpr, IEnumerable<MemberBinding> bindings) {

      return mie;
    }

    /// <summary>
    /// Visits a member access expression.
    /// </summary>
    /// <param name="me">The expression being visited.</param>
    /// <param name="expr">The already-visited expression.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitMemberAccess(MemberExpression me, Expression expr) {
      return me;
    }

    /// <summary>
    /// Visits a list initialization expression.
    /// </summary>
    /// <param name="lie">The expression being visited.</param>
    /// <param name="newExpr">The already-visited new expression.</param>
    /// <param name="initializers">The already-visited element assignments list.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitListInit(ListInitExpression lie, Expression newExpr, IEnumerable<ElementInit> initializers) {

      return lie;
    }

    /// <summary>
    /// Visits a conditional expression.
    /// </summary>
    /// <param name="ce">The expression being visited.</param>
    /// <param name="testExpr">The already-visited 'test' expression.</param>
    /// <param name="ifTrueExpr">The already-visited 'ifTrue' expression.</param>
    /// <param name="ifFalseExpr">The already-visited 'ifFalse' expression.</param>
    /// <returns>Original expression; all other methods call this one at the very end.</returns>
    protected virtual Expression VisitConditional(ConditionalExpression ce, Expression testExpr, Expression ifTrueExpr, Expression ifFalseExpr) {
      return ce;
    }

    /// <summary>
    /// Core entry method to visit a member binding.
    /// </summary>
    /// <param name="binding">The binding being visited.</param>
    /// <returns>Original member binding to do "visitor" work in subtypes.</returns>
    protected virtual MemberBinding VisitBindingCore(MemberBinding binding) {
      // Switches on BindingType; the three member binding kinds are assignment, list and member.
      switch (binding.BindingType) {
        case MemberBindingType.Assignment: {
            var assignBinding = (MemberAssignment)binding;
            var expr = VisitExpression(assignBinding.Expression);
            return VisitBindingAssignment(assignBinding, expr);
          }
        case MemberBindingType.ListBinding: {
            var listBinding = (MemberListBinding)binding;
            var initializers = VisitInitializers(listBinding.Initializers);
            return VisitBindingListBinding(listBinding, initializers);

          }
        default: {
            // The default branch assumes the remaining kind is MemberMemberBinding; any other kind
            // would fail the cast.
            var memberBinding = (MemberMemberBinding)binding;
            var bindings = VisitBindings(memberBinding.Bindings);
            return VisitBindingMemberBinding(memberBinding, bindings);
          }
      }
    }

    /// <summary>
    /// Visits a member assignment binding.
    /// </summary>
    /// <param name="binding">The assignment binding being visited.</param>
    /// <param name="expr">The already visited expression.</param>
    /// <returns>Original member assignment binding to do "visitor" work in subtypes.</returns>
    protected virtual MemberBinding VisitBindingAssignment(MemberAssignment binding, Expression expr) {
      return binding;
    }

    /// <summary>
    /// Visits a member list binding.
    /// </summary>
    /// <param name="binding">The assignment binding being visited.</param>
    /// <param name="initializers">The already-visited list of element initializers.</param>
    /// <returns>Original member list binding to do "visitor" work in subtypes.</returns>
    protected virtual MemberBinding VisitBindingListBinding(MemberListBinding binding, IEnumerable<ElementInit> initializers) {
      return binding;
    }

    /// <summary>
    /// Visits a member member binding.
    /// </summary>
    /// <param name="binding">The assignment binding being visited.</param>
    /// <param name="bindings">The already-visited list of bindings.</param>
    /// <returns>Original member member binding to do "visitor" work in subtypes.</returns>
    protected virtual MemberBinding VisitBindingMemberBinding(MemberMemberBinding binding, IEnumerable<MemberBinding> bindings) {
      return binding;
    }

    /// <summary>
    /// Visits an element initializer.
    /// </summary>
    /// <param name="initializer">The initializer being visited.</param>
    /// <param name="arguments">The already-visited arguments.</param>
    /// <returns>Original initializer to do "visitor" work in subtypes.</returns>
    protected virtual ElementInit VisitInitializer(ElementInit initializer, IEnumerable<Expression> arguments) {
      return initializer;
    }

    /// <summary>
    /// Visits a list of expressions.
    /// </summary>
    /// <param name="expressions">The collection being visited.</param>
    /// <returns>Original enumerable to do "visitor" work in subtypes.</returns>
    protected virtual IEnumerable<Expression> VisitExpressions(IEnumerable<Expression> expressions) {
      // ToArray forces every element to be visited now, so logging and depth stay in step instead
      // of running on a later enumeration.
      return expressions.Select(e => VisitExpression(e)).ToArray();
    }

    /// <summary>
    /// Visits a collection of parameter expressions.
    /// </summary>
    /// <param name="expressions">The collection being visited.</param>
    /// <returns>Original collection to do "visitor" work in subtypes.</returns>
    protected virtual IEnumerable<ParameterExpression> VisitExpressions(IEnumerable<ParameterExpression> expressions) {
      // The cast requires that an override of VisitParameter returns a ParameterExpression.
      return expressions.Select(e => (ParameterExpression)VisitExpression(e)).ToArray();
    }

    /// <summary>
    /// Visits an enumeration of member bindings.
    /// </summary>
    /// <param name="bindings">The enumeration being visited.</param>
    /// <returns>Original enumeration of member bindings to do "visitor" work in subtypes.</returns>
    protected virtual IEnumerable<MemberBinding> VisitBindings(IEnumerable<MemberBinding> bindings) {
      return bindings.Select(b => VisitBinding(b)).ToArray();
    }

    /// <summary>
    /// Visits an enumeration of element initializers.
    /// </summary>
    /// <param name="initializers">The enumeration being visited.</param>
    /// <returns>Original enumeration of element initializers to do "visitor" work in subtypes.</returns>
    protected virtual IEnumerable<ElementInit> VisitInitializers(IEnumerable<ElementInit> initializers) {
      // Each initializer's arguments are visited first and handed on as the already-visited arguments.
      return initializers.Select(i => VisitInitializer(i, VisitExpressions(i.Arguments))).ToArray();
    }

    /// <summary>
    /// Logs this expression if logging is enabled.
    /// </summary>
    /// <param name="expr">The expression to be logged, this is usually the new expression.</param>
    /// <param name="isBefore">Flag that indicates if this log happens in the before or after the logical state.</param>
    protected virtual void ShowExpression(Expression expr, bool isBefore) {
      if (expr == null) {
        return;
      }

      // A leading "+" marks the before-visit line and "-" the after-visit line.
      _Log.Append(isBefore ? "+" : "-");
      // Indents three spaces per depth level; for example depth 2 gives PadLeft(6), six spaces
      // after the marker.
      _Log.Append(" ".PadLeft(3 * Depth));
      _Log.Append(expr.NodeType.ToString());
      _Log.Append(": [");
      _Log.Append(expr.ToString());
      _Log.Append("]   Type: ");
      _Log.Append(expr.Type.ToString());
      // Lines end with CR LF whatever the platform.
      _Log.Append("\r\n");
    }

    /// <summary>
    /// Logs this binding if logging is enabled.
    /// </summary>
    /// <param name="binding">The binding to be logged.</param>
    /// <param name="isBefore">Flag that indicates if this log happens in the before or after the logical state.</param>
    protected virtual void ShowBinding(MemberBinding binding,bool isBefore) {
      // A null binding writes nothing, matching ShowExpression.
      if (binding == null) {
        return;
      }

      _Log.Append(isBefore ? "+" : "-");
      _Log.Append(" ".PadLeft(3 * Depth));
      _Log.Append(binding.BindingType.ToString());
      _Log.Append(": [");
      _Log.Append(binding.Member.ToString());
      _Log.Append("] ");
      _Log.Append("\r\n");
    }

  }


}
