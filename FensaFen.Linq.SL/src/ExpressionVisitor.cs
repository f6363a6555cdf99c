using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace FensaFen.Linq {
  /// <summary>
  /// Vistor class which traverses a LINQ Expression Tree.
  /// </summary>
  public class ExpressionVisitor {
    /// <summary>
    /// Visitor class which traverses a LINQ Expression Tree. In subclasses derived 
    /// from this one override either the various <c>VisitXXXX</c> functions 
    /// to specify new functionality
    /// </summary>
    public ExpressionVisitor() {
      // Debugging is read only here, so changing it later does not affect visitors that already
      // exist.
      if (Debugging) {
        LogBefore = true;
        LogAfter = true;
      }
    }
    /// <summary>
    /// Gets a log of the visitation.
    /// </summary>
    /// <param name="e">Expression to visit</param>
    /// <returns></returns>
    public static string GetLog(Expression e) {
      // The object initializer runs after the constructor, so it overrides whatever Debugging
      // switched on, and the log holds before-lines only.
      var visitor = new ExpressionVisitor() {
        LogBefore = true,
        LogAfter = false
      };
      visitor.Visit(e);
      return visitor.Log;
    }


    /// <summary>
    /// Whether debugging is enabled or not.
    /// </summary>
    public static bool Debugging { get; set; }

    /// <summary>
    /// The current visitor depth.
    /// </summary>
    public int Depth {
      get {
        return _Depth;
      }
    }
    /// <summary>
    /// Logs before visiting, this is enabled if Debugging is true,
    /// or it can be enabled individually.
    /// </summary>
    public bool LogBefore { get; set; }

    /// <summary>
    /// Logs after visiting, this is enabled if Debugging is true,
    /// or it can be enabled individually.
    /// </summary>
    public bool LogAfter { get; set; }

    /// <summary>
    /// Whether logging is enabled, this is if either LogBefore or
    /// LogAfter are true;
    /// </summary>
    public bool LoggingEnabled {
      get {
        // Either flag alone turns on Depth tracking.
        return this.LogBefore || this.LogAfter;
      }
    }
    /// <summary>
    /// If LogBefore or LogAfter are true, this will hold a log
    /// of the visited expression.
    /// </summary>
    public string Log {
      // The log is never cleared, so several Visit calls on one visitor append to the same text.
      get { return _Log.ToString(); }
    }
    private StringBuilder _Log = new StringBuilder();
    private int _Depth;


    /// <summary>
    /// Visit an expression.
    /// </summary>
    /// <param name="expr"></param>
    /// <returns></returns>
    public virtual Expression Visit(Expression expr) {
      // Nested nodes go through VisitExpression, not Visit, so an override of Visit only sees the
      // root expression.
      return VisitExpression(expr);
    }

    /// <summary>
    /// Visit an expression.
    /// </summary>
    /// <param name="expr"></param>
    /// <returns></returns>
    protected Expression VisitExpression(Expression expr) {
      // Null is passed back unchanged, so optional children such as the object of a static call
      // can be visited without checks.
      if (expr == null) return expr;
      if (LoggingEnabled) {
        if (LogBefore) {
          ShowExpression(expr, true);
        }
        // Depth is raised only around the core visit, so children log one level deeper than their
        // parent while the before and after lines of one node share the same indent.
        _Depth++;
        // The result replaces expr, so the after-line logs whatever the hook returned, which may
        // be a rewritten node rather than the one logged before.
        expr = VisitExpressionCore(expr);
        _Depth--;
        if (LogAfter) {
          ShowExpression(expr, false);
        }
      } else {
        // With logging off, Depth is never changed and stays 0 for the whole walk.
        expr = VisitExpressionCore(expr);
      }
      return expr;
    }
    /// <summary>
    /// Visit a binding.
    /// </summary>
    /// <param name="binding"></param>
    /// <returns></returns>
    protected MemberBinding VisitBinding(MemberBinding binding) {
      // Null is passed back unchanged, as with expressions.
      if (binding == null) return binding;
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
      } else {
        binding = VisitBindingCore(binding);
      }
      return binding;
    }

    /// <summary>
    /// Visit an Expression.
    /// </summary>
    /// <param name="e"></param>
    /// <returns></returns>
    protected virtual Expression VisitExpressionCore(Expression e) {
      if (e == null) return null;
      Expression expr;
      // Each case visits the children first, then passes the original node and the visited
      // children to its hook. The default hooks return the original node, so without overrides the
      // walk returns its input unchanged.
      switch (e.NodeType) {
        case ExpressionType.TypeIs :
          TypeBinaryExpression typeIsExpression = (TypeBinaryExpression)e;
          expr = VisitExpression(typeIsExpression.Expression);
          return VisitTypeIs(typeIsExpression, expr);
        
        // Unary Expression
        case ExpressionType.Convert:
        case ExpressionType.ConvertChecked:
        case ExpressionType.Negate:
        case ExpressionType.NegateChecked:
        case ExpressionType.Not:
        case ExpressionType.ArrayLength:
        case ExpressionType.Quote:
        case ExpressionType.TypeAs:
        case ExpressionType.UnaryPlus:
          UnaryExpression unaryExpression = (UnaryExpression)e;
          Expression operand = VisitExpression(unaryExpression.Operand);
          return VisitUnary(unaryExpression, operand);

        // Binary Expression
        case ExpressionType.Add:
        case ExpressionType.AddChecked:
        case ExpressionType.Coalesce:
        case ExpressionType.Divide:
        case ExpressionType.Equal:
        case ExpressionType.ExclusiveOr:
        case ExpressionType.GreaterThan:
        case ExpressionType.GreaterThanOrEqual:
        case ExpressionType.AndAlso:
        case ExpressionType.LessThan:
        case ExpressionType.LessThanOrEqual:
        case ExpressionType.Modulo:
        case ExpressionType.Multiply:
        case ExpressionType.MultiplyChecked:
        case ExpressionType.NotEqual:
        case ExpressionType.OrElse:
        case ExpressionType.Subtract:
        case ExpressionType.SubtractChecked:
        case ExpressionType.And:
        case ExpressionType.ArrayIndex:
        case ExpressionType.LeftShift:
        case ExpressionType.Or:
        case ExpressionType.RightShift:
        case ExpressionType.Power:
          BinaryExpression binaryExpression = (BinaryExpression)e;
          // Left is visited before right, and the log shows them in that order.
          Expression left = VisitExpression(binaryExpression.Left);
          Expression right = VisitExpression(binaryExpression.Right);
          return VisitBinary(binaryExpression, left, right);
        
        // Ternary Expression
        case ExpressionType.Conditional:
          ConditionalExpression ternaryExpression = (ConditionalExpression)e;
          // Test, then IfTrue, then IfFalse are visited in that order.
          Expression test = VisitExpression(ternaryExpression.Test);
          Expression ifTrue = VisitExpression(ternaryExpression.IfTrue);
          Expression ifFalse = VisitExpression(ternaryExpression.IfFalse);
          return VisitConditional(ternaryExpression, test, ifTrue, ifFalse);

        // Constant Expression
        case ExpressionType.Constant:
          return VisitConstant((ConstantExpression)e);

        // List Initilialization Expression
        case ExpressionType.ListInit:
          ListInitExpression listInitExpression = (ListInitExpression)e;
          Expression newExpr = VisitExpression(listInitExpression.NewExpression);
          IEnumerable<ElementInit> initializers = VisitInitializers(listInitExpression.Initializers);
          return VisitListInit(listInitExpression, newExpr, initializers);

        // Member Access Expression
        case ExpressionType.MemberAccess :
          MemberExpression memberAccessExpression = (MemberExpression)e;
          // Expression is null for a static member, and VisitExpression then returns null.
          expr = VisitExpression(memberAccessExpression.Expression);
          return VisitMemberAccess(memberAccessExpression, expr);

        // Member Init Expression
        case ExpressionType.MemberInit:
          MemberInitExpression initExpression = (MemberInitExpression)e;
          Expression newExpression = VisitExpression(initExpression.NewExpression);
          IEnumerable<MemberBinding> bindings = VisitBindings(initExpression.Bindings);
          return VisitMemberInit(initExpression, newExpression, bindings);
        
        // Method Call Expression
        case ExpressionType.Call:
          MethodCallExpression methodCallExpression = (MethodCallExpression)e;
          // Object is null for a static method call, so objectExpr is null too.
          Expression objectExpr = VisitExpression(methodCallExpression.Object);
          IEnumerable<Expression> argExpressions = VisitExpressions(methodCallExpression.Arguments);
          return VisitCall(methodCallExpression, objectExpr, argExpressions);

        // Lambda Expression
        case ExpressionType.Lambda:
          LambdaExpression lambdaExpression = (LambdaExpression)e;
          Expression body = VisitExpression(lambdaExpression.Body);
          // The body is visited before the parameters, so the body's parameter uses appear in the
          // log before the parameter list.
          IEnumerable<ParameterExpression> parameters = VisitExpressions(lambdaExpression.Parameters);
          return VisitLambda(lambdaExpression, body, parameters);

        // Parameter Expression
        case ExpressionType.Parameter: 
          return VisitParameter((ParameterExpression)e);

        // New Object Expression
        case ExpressionType.New:
          NewExpression newObjectExpression = (NewExpression)e;
          // A New node has only arguments to visit; the constructor itself is not an expression.
          argExpressions = VisitExpressions(newObjectExpression.Arguments);
          return VisitNew(newObjectExpression, argExpressions);
        
        // New Array Expression
        case ExpressionType.NewArrayBounds:
        case ExpressionType.NewArrayInit:
          NewArrayExpression newArrayExpression = (NewArrayExpression)e;
          IEnumerable<Expression> expressions = VisitExpressions(newArrayExpression.Expressions);
          return VisitNewArray(newArrayExpression, expressions);

        // Any node type not listed above makes the whole visit throw, for example Invoke.
        default:
          throw new Exception("Unknown Expression type: " + e);
      }
    }
    /// <summary>
    /// Visit a Binary Expression.
    /// </summary>
    /// <param name="be"></param>
    /// <param name="leftExpr"></param>
    /// <param name="rightExpr"></param>
    /// <returns></returns>
    protected virtual Expression VisitBinary(BinaryExpression be, Expression leftExpr, Expression rightExpr) { return be; }
    /// <summary>
    /// Visit a Type Is Expression.
    /// </summary>
    /// <param name="tbe"></param>
    /// <param name="expr"></param>
    /// <returns></returns>
    protected virtual Expression VisitTypeIs(TypeBinaryExpression tbe, Expression expr) { return tbe; }
    /// <summary>
    /// Visit an Unary Expression.
    /// </summary>
    /// <param name="ue"></param>
    /// <param name="operandExpr"></param>
    /// <returns></returns>
    protected virtual Expression VisitUnary(UnaryExpression ue, Expression operandExpr) { return ue; }
    /// <summary>
    /// Visit a Parameter Expression.
    /// </summary>
    /// <param name="pe"></param>
    /// <returns></returns>
    protected virtual Expression VisitParameter(ParameterExpression pe) { return pe; }
    /// <summary>
    /// Visit a Constant Expression.
    /// </summary>
    /// <param name="ce"></param>
    /// <returns></returns>
    protected virtual Expression VisitConstant(ConstantExpression ce) { return ce; }
    /// <summary>
    /// Visit a New Array Expression.
    /// </summary>
    /// <param name="nae"></param>
    /// <param name="expressions"></param>
    /// <returns></returns>
    protected virtual Expression VisitNewArray(NewArrayExpression nae, IEnumerable<Expression> expressions) { return nae; }
    /// <summary>
    /// Visit a New Expression.
    /// </summary>
    /// <param name="ne"></param>
    /// <param name="argExpressions"></param>
    /// <returns></returns>
    protected virtual Expression VisitNew(NewExpression ne, IEnumerable<Expression> argExpressions) { return ne; }
    /// <summary>
    /// Visit a Lambda Expression.
    /// </summary>
    /// <param name="le"></param>
    /// <param name="expr"></param>
    /// <param name="parameterExpressions"></param>
    /// <returns></returns>
    protected virtual Expression VisitLambda(LambdaExpression le, Expression expr, IEnumerable<ParameterExpression> parameterExpressions) { return le; }
    /// <summary>
    /// Visit a Method Call Expression.
    /// </summary>
    /// <param name="mce"></param>
    /// <param name="objectExpr"></param>
    /// <param name="argExpressions"></param>
    /// <returns></returns>
    protected virtual Expression VisitCall(MethodCallExpression mce, Expression objectExpr, IEnumerable<Expression> argExpressions) { return mce; }
    /// <summary>
    /// Visit a Member Init Expression.
    /// </summary>
    /// <param name="mie"></param>
    /// <param name="newExpr"></param>
    /// <param name="bindings"></param>
    /// <returns></returns>
    protected virtual Expression VisitMemberInit(MemberInitExpression mie, Expression newExpr, IEnumerable<MemberBinding> bindings) { return mie; }
    /// <summary>
    /// Visit a Member Access Expression.
    /// </summary>
    /// <param name="me"></param>
    /// <param name="expr"></param>
    /// <returns></returns>
    protected virtual Expression VisitMemberAccess(MemberExpression me, Expression expr) { return me; }

    /// <summary>
    /// Visit a List Init Expression.
    /// </summary>
    /// <param name="lie"></param>
    /// <param name="newExpr"></param>
    /// <param name="initializers"></param>
    /// <returns></returns>
    protected virtual Expression VisitListInit(ListInitExpression lie, Expression newExpr, IEnumerable<ElementInit> initializers) { return lie; }
    /// <summary>
    /// Visit a Conditional Expression.
    /// </summary>
    /// <param name="ce"></param>
    /// <param name="testExpr"></param>
    /// <param name="ifTrueExpr"></param>
    /// <param name="ifFalseExpr"></param>
    /// <returns></returns>
    protected virtual Expression VisitConditional(ConditionalExpression ce, Expression testExpr, Expression ifTrueExpr, Expression ifFalseExpr) { return ce; }
    /// <summary>
    /// Visit a Member Binding.
    /// </summary>
    /// <param name="binding"></param>
    /// <returns></returns>
    protected virtual MemberBinding VisitBindingCore(MemberBinding binding) {
      // The last branch assumes the only remaining kind is MemberMemberBinding. Any other binding
      // type makes the cast throw.
      if (binding.BindingType == MemberBindingType.Assignment) {
        var mb1 = (MemberAssignment)binding;
        var bindingExpr = VisitExpression(mb1.Expression);
        return VisitBindingAssignment(mb1, bindingExpr);
      } else if (binding.BindingType == MemberBindingType.ListBinding) {
        var mb2 = (MemberListBinding)binding;
        var initializers = VisitInitializers(mb2.Initializers);
        return VisitBindingListBinding(mb2, initializers);
      } else {
        var mb3 = (MemberMemberBinding)binding;
        // Nested bindings recurse through VisitBindings and so get their own Depth level.
        var bindings = VisitBindings(mb3.Bindings);
        return VisitBindingMemberBinding(mb3, bindings);
      }
    }
    /// <summary>
    /// Visit a Binding Assignment.
    /// </summary>
    /// <param name="binding"></param>
    /// <param name="expr"></param>
    /// <returns></returns>
    protected virtual MemberBinding VisitBindingAssignment(MemberAssignment binding, Expression expr) { return binding; }
    
    /// <summary>
    /// Visit a Binding ListBinding.
    /// </summary>
    /// <param name="binding"></param>
    /// <param name="initializers"></param>
    /// <returns></returns>
    protected virtual MemberBinding VisitBindingListBinding(MemberListBinding binding, IEnumerable<ElementInit> initializers) { return binding; }
    /// <summary>
    /// Visit a Binding MemberBinding.
    /// </summary>
    /// <param name="binding"></param>
    /// <param name="bindings"></param>
    /// <returns></returns>
    protected virtual MemberBinding VisitBindingMemberBinding(MemberMemberBinding binding, IEnumerable<MemberBinding> bindings) { return binding; }
    /// <summary>
    /// Visit an element initializer.
    /// </summary>
    /// <param name="initializer"></param>
    /// <param name="arguments"></param>
    /// <returns></returns>
    protected virtual ElementInit VisitInitializer(ElementInit initializer, IEnumerable<Expression> arguments) { return initializer; }

    /// <summary>
    /// Visit a set of expressions
    /// </summary>
    /// <param name="expressions"></param>
    /// <returns></returns>
    protected virtual IEnumerable<Expression> VisitExpressions(IEnumerable<Expression> expressions) {
      // ToArray makes the visiting happen now, once and in order. A lazy Select would defer
      // visiting until enumerated, could repeat it, and would log at the wrong Depth.
      return expressions.Select(e => VisitExpression(e)).ToArray();
    }
    /// <summary>
    /// Visit a set of parameter expressions
    /// </summary>
    /// <param name="expressions"></param>
    /// <returns></returns>
    protected virtual IEnumerable<ParameterExpression> VisitExpressions(IEnumerable<ParameterExpression> expressions) {
      // The cast throws if an override of VisitParameter returns something that is not a
      // ParameterExpression.
      return (from e in expressions select (ParameterExpression)VisitExpression(e)).ToArray();
    }
    /// <summary>
    /// Visit a set of member bindings
    /// </summary>
    /// <param name="bindings"></param>
    /// <returns></returns>
    protected virtual IEnumerable<MemberBinding> VisitBindings(IEnumerable<MemberBinding> bindings) {
      return bindings.Select(b => VisitBinding(b)).ToArray();
    }
    /// <summary>
    /// Visit a set of initializers
    /// </summary>
    /// <param name="initializers"></param>
    /// <returns></returns>
    protected virtual IEnumerable<ElementInit> VisitInitializers(IEnumerable<ElementInit> initializers) {
      // Initializer arguments are handed to VisitInitializer as they are. They do not go through
      // VisitExpression, so they are neither logged nor visited unless an override does it.
      return initializers.Select(i => VisitInitializer(i, i.Arguments)).ToArray();
    }

    /// <summary>
    /// Show an expression in the visitor log.
    /// </summary>
    /// <param name="expr"></param>
    /// <param name="isBefore"></param>
    protected virtual void ShowExpression(Expression expr, bool isBefore) {
      if (expr == null) return;
      _Log.Append(isBefore ? "+" : "-");
      // PadLeft on a one-space string gives at least one space. Depth 0 gives 1 space, depth 1
      // gives 3 and depth 2 gives 6.
      _Log.Append(" ".PadLeft(3 * Depth));
      _Log.Append(expr.NodeType.ToString());
      _Log.Append(": [");
      // expr.ToString() renders the whole subtree, so lines near the root can get long.
      _Log.Append(expr.ToString());
      _Log.Append("]   Type: ");
      _Log.Append(expr.Type.ToString());
      // Lines end with "\r\n" regardless of platform.
      _Log.Append("\r\n");

    }
    /// <summary>
    /// Show a binding in the visitor log.
    /// </summary>
    /// <param name="binding"></param>
    /// <param name="isBefore"></param>
    protected virtual void ShowBinding(MemberBinding binding, bool isBefore) {
      if (binding == null) return;
      _Log.Append(isBefore ? "+" : "-");
      _Log.Append(" ".PadLeft(3 * Depth));
      _Log.Append(binding.BindingType.ToString());
      _Log.Append(": [");
      // Only the bound member is shown, not its value; the value appears on the following
      // expression lines.
      _Log.Append(binding.Member.ToString());
      _Log.Append("] ");
      _Log.Append("\r\n");
    }
  }
}
