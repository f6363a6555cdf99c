/*
 * Decides whether two LINQ expression trees have the same structure by walking both trees in step.
 * AreEqual creates a comparer and calls Compare, which runs CompareExpression on the two roots.
 * CompareExpressionCore checks null, NodeType and Type, then dispatches by node kind to a Compare*
 * method that recurses into the child nodes. Child sequences go through LINQ SequenceEqual with
 * this object as the IEqualityComparer, so each element pair re-enters CompareExpression,
 * CompareBinding, CompareParameter or CompareInitializer. When the static LoggingEnabled is on,
 * each expression and binding visited is written into the instance log with its nesting depth,
 * together with the first difference found.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;

namespace FensaFen.Linq {

  /// <summary>
  /// An ExpressionVisitor to walk two trees and compare them by structure
  /// </summary>

  internal class ExpressionComparer :
    IEqualityComparer<Expression>,
    IEqualityComparer<MemberBinding>,
    IEqualityComparer<ParameterExpression>,
    IEqualityComparer<ElementInit> {
    
    /// <summary>
    /// Static, so it affects every comparer created afterwards: the constructor turns
    /// LoggingEnabled on when this is set, but clearing it later does not turn logging off.
    /// </summary>
    public static bool Debugging { get; set; }
  /// <summary>
  /// Per-instance text built from trace lines, difference messages and the final verdict; it is
  /// only ever appended to, so a comparer reused for several comparisons collects all of their
  /// output.
  /// </summary>
  private StringBuilder _Log = new StringBuilder();
  public ExpressionComparer() {
    if (Debugging) {
      LoggingEnabled = true;
    }
  }

  /// <summary>
  /// Static and shared by all instances, so enabling it for one comparison enables tracing in every
  /// comparer.
  /// </summary>
  public static bool LoggingEnabled { get; set; }

  public String Log {
    get { return _Log.ToString(); }
  }

  /// <summary>
  /// Compare 2 expressions
  /// </summary>
  /// <param name="e1">first expression</param>
  /// <param name="e2">second expression</param>
  /// <returns>bool</returns>
  public static bool AreEqual(Expression e1, Expression e2) {
    // A fresh comparer per call keeps the log and the depth counter separate from other
    // comparisons.
    ExpressionComparer comparer = new ExpressionComparer();
    return comparer.Compare(e1,e2);
  }

  /// <summary>
  /// Perform the expression comparison
  /// </summary>
  /// <param name="e1">first expression</param>
  /// <param name="e2">second expression</param>
  /// <returns>bool</returns>
  protected virtual bool Compare(Expression e1, Expression e2) {
    var result = CompareExpression(e1, e2);
    // The final verdict is appended without a trailing newline, after any difference messages
    // written during the walk.
    if (LoggingEnabled) { 
      if (!result) {
        _Log.Append("Expression do NOT compare as equal");
      } else {
        _Log.Append("Expressions compare as equal");
      }
    }
    return result;
  }
  /// <summary>
  /// Every child comparison passes through here, either directly or via Equals from SequenceEqual,
  /// so tracing wraps each node. Push logs the node and raises the depth, and Pop lowers it after
  /// the subtree finishes, so a nested node is indented one level deeper than its parent.
  /// </summary>
  protected virtual bool CompareExpression(Expression e1, Expression e2) {
    if (LoggingEnabled) {
      Push(e1);
      var rslt = CompareExpressionCore(e1, e2);
      Pop(e1);
      return rslt;
    } else {
      return CompareExpressionCore(e1, e2);
    }
  }
  protected bool CompareExpressionCore(Expression e1, Expression e2) {
    // Expression does not overload ==, so this is a reference check: the same node instance on
    // both sides is equal without being walked, and two nulls also land here.
    if (e1 == e2) {
      return true;
    } else if (e1 == null && e2 == null) {
      return true;
    } else if (e1 == null || e2 == null) {
      // Reached when exactly one side is null.
      return FalseWithMessage("Null" );
    }
    // NodeType and Type must match before the switch, which is what lets each case cast both sides
    // to the same node class.
    if (e1.NodeType != e2.NodeType) {
      return FalseWithMessage("NodeType");
    }
    if (e1.Type != e2.Type) {
      return FalseWithMessage("Type" );
    }
    // Any node kind not listed here compares as unequal even when both trees are identical in
    // structure.
    switch (e1.NodeType) {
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
     case ExpressionType.RightShift:
     case ExpressionType.Subtract:
     case ExpressionType.SubtractChecked:
     case ExpressionType.Power:
       return CompareBinary((BinaryExpression)e1, (BinaryExpression)e2);   
      case ExpressionType.ArrayLength:
      case ExpressionType.Convert:
      case ExpressionType.Negate:
      case ExpressionType.Not:
      case ExpressionType.Quote:
      case ExpressionType.TypeAs:
      case ExpressionType.UnaryPlus:
      case ExpressionType.ConvertChecked:
        return CompareUnary((UnaryExpression)e1, (UnaryExpression)e2);
      case ExpressionType.Conditional:
        // Compares Test, then IfTrue, then IfFalse; && stops at the first mismatch, so later
        // branches are never visited or logged.
        return CompareExpression(((ConditionalExpression)e1).Test, ((ConditionalExpression)e2).Test)
          && CompareExpression(((ConditionalExpression)e1).IfTrue, ((ConditionalExpression)e2).IfTrue)
          && CompareExpression(((ConditionalExpression)e1).IfFalse, ((ConditionalExpression)e2).IfFalse);
      // The invoked expression must match first, then the argument lists element by element in
      // order.
      case ExpressionType.Invoke:
        return CompareExpression(((InvocationExpression)e1).Expression, ((InvocationExpression)e2).Expression)
          && AreEquals(((InvocationExpression)e1).Arguments, ((InvocationExpression)e2).Arguments);
      case ExpressionType.TypeIs:
        return CompareTypeIs((TypeBinaryExpression)e1, (TypeBinaryExpression)e2);
      case ExpressionType.ListInit:
        return CompareListInit((ListInitExpression)e1, (ListInitExpression)e2);
      case ExpressionType.MemberAccess:
        return CompareMemberAccess((MemberExpression)e1, (MemberExpression)e2);
      case ExpressionType.MemberInit:
        return CompareMemberInit((MemberInitExpression)e1, (MemberInitExpression)e2);
      case ExpressionType.Call:
        return CompareCall((MethodCallExpression)e1, (MethodCallExpression)e2);
      case ExpressionType.Lambda:
        return CompareLambda((LambdaExpression)e1, (LambdaExpression)e2);
      case ExpressionType.New:
        return CompareNew((NewExpression)e1, (NewExpression)e2);
      case ExpressionType.NewArrayInit:
      case ExpressionType.NewArrayBounds:
        return CompareNewArray((NewArrayExpression)e1, (NewArrayExpression)e2);
      case ExpressionType.Constant:
        return CompareConstant((ConstantExpression)e1, (ConstantExpression)e2);
      case ExpressionType.Parameter:
        return CompareParameter((ParameterExpression)e1, (ParameterExpression)e2);
      default:
        return FalseWithMessage("Unknown Expression type");
    }
  }

  /// <summary>
  /// Always returns false, so callers can write "return condition || FalseWithMessage(...)". The
  /// message names the property that differed and is logged only when LoggingEnabled is on.
  /// </summary>
  protected bool FalseWithMessage(string message) {
    if (LoggingEnabled) {
      _Log.Append("Difference at " + message + "\n");
    }
    return false;
  }

  /// <summary>
  /// Checks Left, Right, the operator Method, IsLifted and IsLiftedToNull in that order and returns
  /// false at the first difference. For example, a + b against a + c matches on Left, fails on
  /// Right, and never reaches the Method check.
  /// </summary>
  protected virtual bool CompareBinary(BinaryExpression e1, BinaryExpression e2) {

    if (!CompareExpression(e1.Left, e2.Left)) {
      return false;
    }

    if (!CompareExpression(e1.Right, e2.Right)) {
      return false;
    }

    // Method is null for built-in operators, so the method comparison runs only when at least one
    // side uses a user-defined operator method.
    if (e1.Method != null || e2.Method != null) {
      if (e1.Method != e2.Method) {
        return FalseWithMessage("Method mismatch");
      }
    }

    if (e1.IsLifted != e2.IsLifted) {
      return FalseWithMessage("IsLifted");
    }

    return e1.IsLiftedToNull == e2.IsLiftedToNull
      || FalseWithMessage("IsLiftedToNull"); 
  }

  /// <summary>
  /// For "x is T", the tested expression must match and TypeOperand must be the very same Type.
  /// </summary>
  protected virtual bool CompareTypeIs(TypeBinaryExpression e1, TypeBinaryExpression e2) {

    if (!CompareExpression(e1.Expression, e2.Expression)) {
      return false;
    }

    return e1.TypeOperand == e2.TypeOperand
      || FalseWithMessage("TypeOperand"); 
  }

  /// <summary>
  /// Follows the same order as CompareBinary, with Operand in place of Left and Right.
  /// </summary>
  protected virtual bool CompareUnary(UnaryExpression e1, UnaryExpression e2) {

    if (!CompareExpression(e1.Operand, e2.Operand)) {
      return false;
    }

    if (e1.Method != null  || e2.Method != null) {
      if (!e1.Method.Equals(e2.Method)) {
        return FalseWithMessage("Method mismatch");
      }
    }

    if (e1.IsLifted != e2.IsLifted) {
      return FalseWithMessage("IsLifted");
    }

    return e1.IsLiftedToNull == e2.IsLiftedToNull
      || FalseWithMessage("IsLiftedToNull"); 
  }

  /// <summary>
  /// Parameters match by Name alone, not by instance, so x =&gt; x and a separately built x =&gt; x
  /// compare equal while x =&gt; x and y =&gt; y do not. When this is reached through the
  /// ParameterExpression comparer for lambda parameter lists, Type is not checked here.
  /// </summary>
  protected virtual bool CompareParameter(ParameterExpression e1, ParameterExpression e2) {
   return e1.Name == e2.Name
      ||  FalseWithMessage("Name");
  } 

  /// <summary>
  /// Object.Equals handles null on either side and otherwise calls the value's own Equals. Boxed 5
  /// therefore equals boxed 5, while two distinct reference-type instances match only if their type
  /// overrides Equals.
  /// </summary>
  protected virtual bool CompareConstant(ConstantExpression e1, ConstantExpression e2) {

    return Object.Equals(e1.Value, e2.Value)
      ||  FalseWithMessage("Value");
  }

  /// <summary>
  /// Covers both array-creation forms: element expressions for NewArrayInit and bound sizes for
  /// NewArrayBounds.
  /// </summary>
  protected virtual bool CompareNewArray(NewArrayExpression e1, NewArrayExpression e2) {
    return AreEquals(e1.Expressions, e2.Expressions);    
  }

  /// <summary>
  /// Compares the arguments first, then the ConstructorInfo.
  /// </summary>
  protected virtual bool CompareNew(NewExpression e1, NewExpression e2) {
    if (!AreEquals(e1.Arguments, e2.Arguments)) {
      return false;
    }

    return Object.Equals(e1.Constructor, e2.Constructor)
      || FalseWithMessage("Constructor");

      
  }

  /// <summary>
  /// The body is compared before the parameter list. The list uses the name-only CompareParameter,
  /// while parameter references inside the body also pass the NodeType and Type checks.
  /// </summary>
  protected virtual bool CompareLambda(LambdaExpression e1, LambdaExpression e2) {

    if (!CompareExpression(e1.Body, e2.Body)) {
      return false;
    }

    return AreEquals(e1.Parameters, e2.Parameters);
  }

  /// <summary>
  /// Object is null for static calls; CompareExpressionCore returns true when both are null, so two
  /// static calls go on to the arguments.
  /// </summary>
  protected virtual bool CompareCall(MethodCallExpression e1, MethodCallExpression e2) {
    if (!CompareExpression(e1.Object, e2.Object)) {
      return false;
    }

    if (!AreEquals(e1.Arguments, e2.Arguments)) {
      return false;
    }

    if (e1.Method != null || e2.Method != null) {
      if (!e1.Method.Equals(e2.Method)) {
        return FalseWithMessage("Method mismatch");
      }
    }

    return true;

  }

  /// <summary>
  /// The bindings are compared before the NewExpression that constructs the object.
  /// </summary>
  protected virtual bool CompareMemberInit(MemberInitExpression e1, MemberInitExpression e2) {
    if (!CompareBindings(e1.Bindings, e2.Bindings)) {
      return false;
    }

    return CompareExpression(e1.NewExpression, e2.NewExpression);

  }

  /// <summary>
  /// Expression is null for static members, and it compares equal when both sides are null.
  /// </summary>
  protected virtual bool CompareMemberAccess(MemberExpression e1, MemberExpression e2) {
    if (!CompareExpression(e1.Expression, e2.Expression)) {
      return false;
    }

    return e1.Member.Equals(e2.Member)
      || FalseWithMessage("Member"); 
  }

  protected virtual bool CompareListInit(ListInitExpression e1, ListInitExpression e2) {
    if (!CompareExpression(e1.NewExpression, e2.NewExpression)) {
      return false;
    }

    return AreEquals(e1.Initializers, e2.Initializers);
  }
  /// <summary>
  /// A differing Add method returns false without a log entry, unlike the other mismatches.
  /// </summary>
  protected virtual bool CompareInitializer(ElementInit init1, ElementInit init2) {
    if (init1.AddMethod != init2.AddMethod) {
      return false;
    }

    return AreEquals(init1.Arguments, init2.Arguments);
  }

  /// <summary>
  /// Wraps binding comparisons in the same Push/Pop tracing that CompareExpression uses for
  /// expressions.
  /// </summary>
  protected virtual bool CompareBinding(MemberBinding b1, MemberBinding b2) {
    if (LoggingEnabled) {
      Push(b1);
     var rslt = CompareBindingCore(b1, b2);
      Pop(b1);
      return rslt;
    } else {
      return CompareBindingCore(b1, b2);
    }
  }
  /// <summary>
  /// BindingType and Member are checked before the cast, so both bindings are of the same subclass.
  /// The else branch handles MemberBindingType.MemberBinding, a nested initializer such as new A {
  /// B = { C = 1 } }.
  /// </summary>
  protected virtual bool CompareBindingCore(MemberBinding b1, MemberBinding b2) {
    if (b1.BindingType != b2.BindingType) {
      return FalseWithMessage("BindingType");
    }
    if (!b1.Member.Equals(b2.Member)) {
      return FalseWithMessage("Member");
    }
    if (b1.BindingType == MemberBindingType.Assignment) {
      return CompareBindingAssignment((MemberAssignment)b1, (MemberAssignment)b2);
    } else if (b1.BindingType == MemberBindingType.ListBinding) {
      return CompareBindingListBinding((MemberListBinding)b1, (MemberListBinding)b2);
    } else {
      return CompareBindingMemberBinding((MemberMemberBinding)b1, (MemberMemberBinding)b2);
    }
  }

  protected virtual bool CompareBindingMemberBinding(MemberMemberBinding b1, MemberMemberBinding b2) {
    return CompareBindings(b1.Bindings, b2.Bindings);    
  }

  protected virtual bool CompareBindingListBinding(MemberListBinding b1, MemberListBinding b2) {
    return AreEquals(b1.Initializers, b2.Initializers);
  }
  protected virtual bool CompareBindingAssignment(MemberAssignment b1, MemberAssignment b2) {
    return CompareExpression(b1.Expression, b2.Expression);
  }

  /// <summary>
  /// SequenceEqual passes this object as the comparer, so each element pair is routed to the
  /// matching Equals overload, and lists of different length or order are unequal. SequenceEqual
  /// does not call GetHashCode, so the throwing GetHashCode members do not affect these calls.
  /// </summary>
  protected bool AreEquals(IEnumerable<ElementInit> initializers1, IEnumerable<ElementInit> initializers2) {
    return initializers1.SequenceEqual(initializers2, this);
  }

  protected bool AreEquals(IEnumerable<Expression> e1s, IEnumerable<Expression> e2s) {
    return e1s.SequenceEqual(e2s, this);
  }
  protected bool AreEquals(IEnumerable<ParameterExpression> e1s, IEnumerable<ParameterExpression> e2s) {
    return e1s.SequenceEqual(e2s, this);
  }


  protected virtual bool CompareBindings(IEnumerable<MemberBinding> b1s, IEnumerable<MemberBinding> b2s) {
    return b1s.SequenceEqual(b2s, this);
  }
  /// <summary>
  /// Current nesting level for trace indentation; Push increments it and Pop decrements it.
  /// </summary>
  private int _Depth;
  private void Push(Expression expr) {
    ShowExpression(expr, _Depth, true);
    _Depth++;
  }

  private void Pop(Expression expr) {
    _Depth--;
  }
  private void Push(MemberBinding binding) {
    ShowBinding(binding, _Depth, true);
    _Depth++;
  }

  private void Pop(MemberBinding binding) {
    _Depth--;
  }
  /// <summary>
  /// Each trace line is "+", then " ".PadLeft(3 * depth), then NodeType, the expression text and
  /// its Type. PadLeft never shortens a string, so depth 0 gives one space, depth 1 three spaces
  /// and depth 2 six.
  /// </summary>
  private void ShowExpression(Expression expr, int depth, bool isPush) {
    if (expr == null) return;
    _Log.Append(isPush ? "+" : "-");
    _Log.Append(" ".PadLeft(3 * depth));
    _Log.Append(expr.NodeType.ToString());
    _Log.Append(": [");
    _Log.Append(expr.ToString());
    _Log.Append("]   Type: ");
    _Log.Append(expr.Type.ToString());
    _Log.Append("\n");
  }
  /// <summary>
  /// Uses the same layout as ShowExpression, printing the binding kind and the member.
  /// </summary>
  private void ShowBinding(MemberBinding binding, int depth, bool isPush) {
    if (binding == null) return;
    _Log.Append(isPush ? "+" : "-");
    _Log.Append(" ".PadLeft(3 * depth));
    _Log.Append(binding.BindingType.ToString());
    _Log.Append(": [");
    _Log.Append(binding.Member.ToString());
    _Log.Append("] ");
    _Log.Append("\n");
  }

  #region IEqualityComparer<Expression> Members

  /// <summary>
  /// Called by SequenceEqual for expression lists; it goes through CompareExpression, so each
  /// element is traced.
  /// </summary>
  public bool Equals(Expression x, Expression y) {
    return CompareExpression(x, y);
  }

  /// <summary>
  /// Hashing is not supported, so this comparer cannot back a dictionary or hash set.
  /// </summary>
  public int GetHashCode(Expression obj) {
    throw new NotSupportedException();
  }

  #endregion

  #region IEqualityComparer<MemberBinding>

  public bool Equals(MemberBinding x, MemberBinding y) {
    return CompareBinding(x, y);
  }

  public int GetHashCode(MemberBinding obj) {
    throw new NotSupportedException();
  }
  #endregion
  #region IEqualityComparer<ParameterExpression>

  /// <summary>
  /// Bypasses CompareExpression, so lambda parameters are neither traced nor checked for NodeType
  /// or Type.
  /// </summary>
  public bool Equals(ParameterExpression x, ParameterExpression y) {
    return CompareParameter(x, y);
  }

  public int GetHashCode(ParameterExpression obj) {
    throw new NotSupportedException();
  }
  #endregion
  #region IEqualityComparer<ElementInit>

  public bool Equals(ElementInit x, ElementInit y) {
    return CompareInitializer(x, y);
  }
  public int GetHashCode(ElementInit obj) {
    throw new NotSupportedException();
  }
  #endregion
 
}

}
