using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace FensaFen.Linq {
  /// <summary>
  /// Used to compare two expressions and indicates whether the expression values are equal.
  /// </summary>
  /// <example>  
  /// <code language="cs" title="Example" region="ExpressionComparerExample" lang="cs" />
  /// <code language="vb" title="Example" region="ExpressionComparerExample" lang="vb" />
  /// </example> 
  internal class ExpressionComparer :
    IEqualityComparer<Expression>,
    IEqualityComparer<MemberBinding>,
    IEqualityComparer<ParameterExpression>,
    IEqualityComparer<ElementInit> {

    /// <summary>Enables or Disables Debugging</summary>
    /// <remarks>
    /// Debugging will also cause the <see cref="LoggingEnabled"/> static flag to be set to true.
    /// </remarks>
    public static Boolean Debugging { get; set; }

    /// <summary>
    /// Returns true if logging has been enabled.
    /// </summary>
    /// <value>If false, the <see cref="Log"/> property will not contain any logged content.</value>
    public static Boolean LoggingEnabled { get; set; }

    /// <summary>
    /// Accumulates across every comparison made by this instance; AreEqual creates a fresh instance
    /// per call, so its log covers one top-level comparison only.
    /// </summary>
    private StringBuilder _Log = new StringBuilder();
    /// <summary>
    /// Indent level for the log, incremented by Push and decremented by Pop; it returns to zero
    /// after each balanced top-level comparison.
    /// </summary>
    private Int32 _Depth;

    /// <summary>
    /// The constructor for the ExpressionComparer
    /// </summary>
    public ExpressionComparer() {
      // The flag is static and is never reset here, so once Debugging is on, logging stays on for
      // every later instance.
      if (Debugging) {
        LoggingEnabled = true;
      }
    }

    /// <summary>The log of all comparison attempts.</summary>
    public String Log {
      get {
        return _Log.ToString();
      }
    }

    /// <summary>
    /// Checks whether the two value are equal, attempting to performing a deep comparison to check all members.
    /// </summary>
    /// <param name="e1">The first <see cref="Expression"/> to be compared.</param>
    /// <param name="e2">The second <see cref="Expression"/> to be compared.</param>
    /// <returns>Whether the expression values are equal.</returns>
    public static Boolean AreEqual(Expression e1, Expression e2) {
      // Create an ExpressionComparer instance for the comparison.
      ExpressionComparer cp = new ExpressionComparer();

      // Attempt to perform the comparison.
      return cp.Compare(e1, e2);
    }

    /// <summary>
    /// Checks whether the two value are equal, attempting to performing a deep comparison to check all members.
    /// </summary>
    /// <param name="e1">The first <see cref="Expression"/> to be compared.</param>
    /// <param name="e2">The second <see cref="Expression"/> to be compared.</param>
    protected virtual Boolean Compare(Expression e1, Expression e2) {
      // The summary line is appended without a trailing newline, so calling Compare twice on one
      // instance runs the two summaries together.
      Boolean areEqual = this.CompareExpression(e1, e2);
      if (LoggingEnabled) {
        if (!areEqual) {
          _Log.Append("Expression do NOT compare as equal");
        } else {
          _Log.Append("Expressions compare as equal");
        }
      }
      return areEqual;
    }

    /// <summary>
    /// Compares the two <see cref="Expression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="Expression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="Expression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareExpression(Expression e1, Expression e2) {
      // If we're not enabled for logging, then just compare and return the result.
      if (!LoggingEnabled) {
        // Skips Push and Pop entirely, so _Depth stays at zero when logging is off.
        return CompareExpressionCore(e1, e2);
      }

      // Indent and log the expresssion.
      Push(e1);

      // Compare the expressions.
      Boolean result = CompareExpressionCore(e1, e2);

      // Decrease depth to outdent.
      Pop(e1);

      // Return the value.
      return result;
    }

    /// <summary>
    /// Performs the actual comparison for two <see cref="Expression"/> instances.
    /// </summary>
    /// <param name="e1">The first <see cref="Expression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="Expression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected Boolean CompareExpressionCore(Expression e1, Expression e2) {

      // Quick out if references equal.
      if (ReferenceEquals(e1, e2)) {
        // Covers both the same instance and both null; the next branch is only reached when the
        // references differ.
        return true;
      }
      // If the expression values are both null, then they are equal.
      else if (e1 == null && e2 == null) {
        return true;
      }
      // If only one of the expression values are null, then they are not equal.
      else if (e1 == null || e2 == null) {
        // Exactly one side is null here, so the casts below never see a null.
        return this.FalseWithMessage("Null");
      }

      // If the node types aren't ths same, they aren't equal.
      if (e1.NodeType != e2.NodeType) {
        // NodeType and Type are checked before the switch, so every cast below is on two nodes of
        // the same kind.
        return this.FalseWithMessage("NodeType");
      }

      // If the types aren't the same, they aren't equal.
      if (e1.Type != e2.Type) {
        return this.FalseWithMessage("Type");
      }

      // Switch the the node type to do the more detailed comparison.
      switch (e1.NodeType) {
        // All these node kinds are BinaryExpression; a kind added here must also be a
        // BinaryExpression, or the cast throws.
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
          return this.CompareBinary((BinaryExpression) e1, (BinaryExpression) e2);
        // All these node kinds are UnaryExpression; a kind added here must also be a
        // UnaryExpression, or the cast throws.
        case ExpressionType.ArrayLength:
        case ExpressionType.Convert:
        case ExpressionType.Negate:
        case ExpressionType.Not:
        case ExpressionType.Quote:
        case ExpressionType.TypeAs:
        case ExpressionType.UnaryPlus:
        case ExpressionType.ConvertChecked:
          return this.CompareUnary((UnaryExpression) e1, (UnaryExpression) e2);
        case ExpressionType.Conditional:
          return this.CompareConditional((ConditionalExpression) e1, (ConditionalExpression) e2);
        case ExpressionType.Invoke:
          return this.CompareInvocation((InvocationExpression) e1, (InvocationExpression) e2);
        case ExpressionType.TypeIs:
          return this.CompareTypeIs((TypeBinaryExpression) e1, (TypeBinaryExpression) e2);
        case ExpressionType.ListInit:
          return this.CompareListInit((ListInitExpression) e1, (ListInitExpression) e2);
        case ExpressionType.MemberAccess:
          return this.CompareMemberAccess((MemberExpression) e1, (MemberExpression) e2);
        case ExpressionType.MemberInit:
          return this.CompareMemberInit((MemberInitExpression) e1, (MemberInitExpression) e2);
        case ExpressionType.Call:
          return this.CompareCall((MethodCallExpression) e1, (MethodCallExpression) e2);
        case ExpressionType.Lambda:
          return this.CompareLambda((LambdaExpression) e1, (LambdaExpression) e2);
        case ExpressionType.New:
          return this.CompareNew((NewExpression) e1, (NewExpression) e2);
        case ExpressionType.NewArrayInit:
        case ExpressionType.NewArrayBounds:
          return this.CompareNewArray((NewArrayExpression) e1, (NewArrayExpression) e2);
        case ExpressionType.Constant:
          return this.CompareConstant((ConstantExpression) e1, (ConstantExpression) e2);
        case ExpressionType.Parameter:
          return this.CompareParameter((ParameterExpression) e1, (ParameterExpression) e2);
        // Any node kind not listed compares as unequal, even when the two trees are identical.
        // Reference-equal nodes return true earlier, before reaching this switch.
        default:
          return this.FalseWithMessage("Unknown Expression type");
      }
    }

    private Boolean CompareConditional(ConditionalExpression e1, ConditionalExpression e2) {
      return this.CompareExpression(e1.Test, e2.Test)
        && this.CompareExpression(e1.IfTrue, e2.IfTrue)
        && this.CompareExpression(e1.IfFalse, e2.IfFalse);
    }

    private Boolean CompareInvocation(InvocationExpression e1, InvocationExpression e2) {
      return this.CompareExpression(e1.Expression, e2.Expression)
        && this.AreEquals(e1.Arguments, e2.Arguments);
    }

    /// <summary>
    /// Returns false and logs the message to the log.
    /// </summary>
    /// <param name="message">The message describing the difference.</param>
    /// <returns>false</returns>
    protected Boolean FalseWithMessage(String message) {
      if (LoggingEnabled) {
        _Log.Append("Difference at " + message + "\n");
      }
      return false;
    }

    /// <summary>
    /// Compares the two <see cref="BinaryExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="BinaryExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="BinaryExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareBinary(BinaryExpression e1, BinaryExpression e2) {
      // Operands are compared left before right and stop at the first mismatch, so the log shows
      // only the first difference.
      if (!this.CompareExpression(e1.Left, e2.Left)) {
        return false;
      }

      if (!this.CompareExpression(e1.Right, e2.Right)) {
        return false;
      }

      // Reference inequality on MethodInfo; two nulls pass, and one null against one non-null
      // fails.
      if (e1.Method != null || e2.Method != null) {
        if (e1.Method != e2.Method) {
          return this.FalseWithMessage("Method mismatch");
        }
      }

      if (e1.IsLifted != e2.IsLifted) {
        return this.FalseWithMessage("IsLifted");
      }

      if (e1.IsLiftedToNull != e2.IsLiftedToNull) {
        return this.FalseWithMessage("IsLiftedToNull");
      }

      return true;
    }

    /// <summary>
    /// Compares the two <see cref="TypeBinaryExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="TypeBinaryExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="TypeBinaryExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareTypeIs(TypeBinaryExpression e1, TypeBinaryExpression e2) {
      if (!this.CompareExpression(e1.Expression, e2.Expression)) {
        return false;
      }
      return e1.TypeOperand == e2.TypeOperand || this.FalseWithMessage("TypeOperand");
    }

    /// <summary>
    /// Compares the two <see cref="UnaryExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="UnaryExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="UnaryExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareUnary(UnaryExpression e1, UnaryExpression e2) {
      if (!this.CompareExpression(e1.Operand, e2.Operand)) {
        return false;
      }

      if (e1.Method != null || e2.Method != null) {
        // If e1.Method is null while e2.Method is not, this call throws a NullReferenceException
        // instead of returning false.
        if (!e1.Method.Equals(e2.Method)) {
          return this.FalseWithMessage("Method mismatch");
        }
      }

      if (e1.IsLifted != e2.IsLifted) {
        return this.FalseWithMessage("IsLifted");
      }

      if (e1.IsLiftedToNull != e2.IsLiftedToNull) {
        return this.FalseWithMessage("IsLiftedToNull");
      }
      
      return true;
    }

    /// <summary>
    /// Compares the two <see cref="ParameterExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="ParameterExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="ParameterExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareParameter(ParameterExpression e1, ParameterExpression e2) {
      // Parameters match by name only, so two distinct parameters that share a name compare as
      // equal, and names that differ make otherwise identical lambdas unequal.
      return e1.Name == e2.Name || this.FalseWithMessage("Name");
    }

    /// <summary>
    /// Compares the two <see cref="ConstantExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="ConstantExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="ConstantExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareConstant(ConstantExpression e1, ConstantExpression e2) {
      // Uses object.Equals on the values, so arrays or other reference values without value
      // equality match only when they are the same instance.
      return Equals(e1.Value, e2.Value) || this.FalseWithMessage("Value");
    }

    /// <summary>
    /// Compares the two <see cref="NewArrayExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="NewArrayExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="NewArrayExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareNewArray(NewArrayExpression e1, NewArrayExpression e2) {
      // Only the element or bound expressions are compared; the Type check in
      // CompareExpressionCore already covers the element type.
      return this.AreEquals(e1.Expressions, e2.Expressions);
    }

    /// <summary>
    /// Compares the two <see cref="NewExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="NewExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="NewExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareNew(NewExpression e1, NewExpression e2) {
      if (!this.AreEquals(e1.Arguments, e2.Arguments)) {
        return false;
      } else {
        // Constructor can be null for a parameterless struct NewExpression; two nulls compare as
        // equal.
        return Object.Equals(e1.Constructor, e2.Constructor) || this.FalseWithMessage("Constructor");
      }
    }

    /// <summary>
    /// Compares the two <see cref="LambdaExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="LambdaExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="LambdaExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareLambda(LambdaExpression e1, LambdaExpression e2) {
      if (!this.CompareExpression(e1.Body, e2.Body)) {
        return false;
      }
      // Parameters are compared after the body, and only by name and position.
      return this.AreEquals(e1.Parameters, e2.Parameters);
    }

    /// <summary>
    /// Compares the two <see cref="MethodCallExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="MethodCallExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="MethodCallExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareCall(MethodCallExpression e1, MethodCallExpression e2) {
      // Static calls have a null Object on both sides, which CompareExpressionCore treats as
      // equal.
      if (!this.CompareExpression(e1.Object, e2.Object)) {
        return false;
      }
      else if (! this.AreEquals(e1.Arguments, e2.Arguments)) {
        return false;
      }

      if (e1.Method != null || e2.Method != null) {
        // Can throw if only e1.Method is null, as in CompareUnary.
        if (!e1.Method.Equals(e2.Method)) {
          return this.FalseWithMessage("Method mismatch");
        }
      }

      return true;
    }

    /// <summary>
    /// Compares the two <see cref="MemberInitExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="MemberInitExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="MemberInitExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareMemberInit(MemberInitExpression e1, MemberInitExpression e2) {
      // Bindings must match in the same order; the same assignments listed in a different order
      // compare as unequal.
      if (!this.CompareBindings(e1.Bindings, e2.Bindings)) {
        return false;
      }

      return this.CompareExpression(e1.NewExpression, e2.NewExpression);
    }

    /// <summary>
    /// Compares the two <see cref="MemberExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="MemberExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="MemberExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareMemberAccess(MemberExpression e1, MemberExpression e2) {
      if (!this.CompareExpression(e1.Expression, e2.Expression)) {
        return false;
      }
      return e1.Member.Equals(e2.Member) || this.FalseWithMessage("Member");
    }

    /// <summary>
    /// Compares the two <see cref="ListInitExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1">The first <see cref="ListInitExpression"/> instance to compare.</param>
    /// <param name="e2">The second <see cref="ListInitExpression"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareListInit(ListInitExpression e1, ListInitExpression e2) {
      if (!this.CompareExpression(e1.NewExpression, e2.NewExpression)) {
        return false;
      }

      return this.AreEquals(e1.Initializers, e2.Initializers);
    }

    /// <summary>
    /// Compares the two <see cref="ElementInit"/> instances for equality.
    /// </summary>
    /// <param name="init1">The first <see cref="ElementInit"/> instance to compare.</param>
    /// <param name="init2">The second <see cref="ElementInit"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareInitializer(ElementInit init1, ElementInit init2) {
      // No log message is written for this mismatch, unlike the other failure paths.
      if (init1.AddMethod != init2.AddMethod) {
        return false;
      }
      return this.AreEquals(init1.Arguments, init2.Arguments);
    }

    /// <summary>
    /// Compares the two <see cref="MemberBinding"/> instances for equality.
    /// </summary>
    /// <param name="b1">The first <see cref="MemberBinding"/> instance to compare.</param>
    /// <param name="b2">The second <see cref="MemberBinding"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareBinding(MemberBinding b1, MemberBinding b2) {
      // If we're not enabled for logging, then just compare and return the result.
      if (!LoggingEnabled) {
        return this.CompareBindingCore(b1, b2);
      }

      // Indent and log the binding.
      Push(b1);

      // Compare the bindings.
      Boolean result = this.CompareBindingCore(b1, b2);

      // Decrease depth to outdent.
      Pop(b1);

      // Return the value.
      return result;
    }

    /// <summary>
    /// Performs the actual comparison for two <see cref="MemberBinding"/> instances.
    /// </summary>
    /// <param name="b1">The first <see cref="MemberBinding"/> instance to compare.</param>
    /// <param name="b2">The second <see cref="MemberBinding"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareBindingCore(MemberBinding b1, MemberBinding b2) {
      if (b1.BindingType != b2.BindingType) {
        return this.FalseWithMessage("BindingType");
      }

      // Both bindings are checked for the same member before the type-specific comparison below.
      if (!b1.Member.Equals(b2.Member)) {
        return this.FalseWithMessage("Member");
      }

      switch (b1.BindingType) {
        case MemberBindingType.Assignment:
          return this.CompareBindingAssignment((MemberAssignment) b1, (MemberAssignment) b2);
        case MemberBindingType.ListBinding:
          return this.CompareBindingListBinding((MemberListBinding) b1, (MemberListBinding) b2);
        default:
          // Any binding type other than Assignment or ListBinding is taken to be MemberBinding; a
          // cast failure would throw here.
          return this.CompareBindingMemberBinding((MemberMemberBinding) b1, (MemberMemberBinding) b2);
      }
    }

    /// <summary>
    /// Compares the two <see cref="MemberMemberBinding"/> instances for equality.
    /// </summary>
    /// <param name="b1">The first <see cref="MemberMemberBinding"/> instance to compare.</param>
    /// <param name="b2">The second <see cref="MemberMemberBinding"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareBindingMemberBinding(MemberMemberBinding b1, MemberMemberBinding b2) {
      return this.CompareBindings(b1.Bindings, b2.Bindings);
    }

    /// <summary>
    /// Compares the two <see cref="MemberListBinding"/> instances for equality.
    /// </summary>
    /// <param name="b1">The first <see cref="MemberListBinding"/> instance to compare.</param>
    /// <param name="b2">The second <see cref="MemberListBinding"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareBindingListBinding(MemberListBinding b1, MemberListBinding b2) {
      return this.AreEquals(b1.Initializers, b2.Initializers);
    }

    /// <summary>
    /// Compares the two <see cref="MemberAssignment"/> instances for equality.
    /// </summary>
    /// <param name="b1">The first <see cref="MemberAssignment"/> instance to compare.</param>
    /// <param name="b2">The second <see cref="MemberAssignment"/> instance to compare.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareBindingAssignment(MemberAssignment b1, MemberAssignment b2) {
      return this.CompareExpression(b1.Expression, b2.Expression);
    }

    /// <summary>
    /// Compares the two sequences of <see cref="ElementInit"/> instances for equality.
    /// </summary>
    /// <param name="initializers1">The first sequence to be compared.</param>
    /// <param name="initializers2">The second sequence to be compared.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected Boolean AreEquals(IEnumerable<ElementInit> initializers1, IEnumerable<ElementInit> initializers2) {
      // SequenceEqual calls back into this comparer, so every element recurses through Equals and
      // follows the same rules; lengths must match and order matters.
      return Enumerable.SequenceEqual<ElementInit>(initializers1, initializers2, this);
    }

    /// <summary>
    /// Compares the two sequences of <see cref="ParameterExpression"/> instances for equality.
    /// </summary>
    /// <param name="e1s">The first sequence to be compared.</param>
    /// <param name="e2s">The second sequence to be compared.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected Boolean AreEquals(IEnumerable<ParameterExpression> e1s, IEnumerable<ParameterExpression> e2s) {
      return Enumerable.SequenceEqual<ParameterExpression>(e1s, e2s, this);
    }

    /// <summary>
    /// Compares the two sequences of <see cref="Expression"/> instances for equality.
    /// </summary>
    /// <param name="e1s">The first sequence to be compared.</param>
    /// <param name="e2s">The second sequence to be compared.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected Boolean AreEquals(IEnumerable<Expression> e1s, IEnumerable<Expression> e2s) {
      return Enumerable.SequenceEqual<Expression>(e1s, e2s, this);
    }

    /// <summary>
    /// Compares the two sequences of <see cref="MemberBinding"/> instances for equality.
    /// </summary>
    /// <param name="b1s">The first sequence to be compared.</param>
    /// <param name="b2s">The second sequence to be compared.</param>
    /// <returns>Whether the expression values are equal.</returns>
    protected virtual Boolean CompareBindings(IEnumerable<MemberBinding> b1s, IEnumerable<MemberBinding> b2s) {
      return Enumerable.SequenceEqual<MemberBinding>(b1s, b2s, this);
    }

    private void Push(Expression expr) {
      ShowExpression(expr, _Depth, true);
      _Depth++;
    }

    /// <summary>
    /// Only restores depth; despite the "-" handling in ShowExpression, nothing is logged on exit.
    /// </summary>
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

    private void ShowExpression(Expression expr, Int32 depth, Boolean isPush) {
      if (expr == null) {
        return;
      }
      _Log.Append(isPush ? "+" : "-");
      // Three spaces per level: depth 2 yields PadLeft(6), giving six characters after the sign.
      _Log.Append(" ".PadLeft(3*depth));
      _Log.Append(expr.NodeType.ToString());
      _Log.Append(": [");
      _Log.Append(expr.ToString());
      _Log.Append("]   Type: ");
      _Log.Append(expr.Type.ToString());
      _Log.Append("\n");
    }

    private void ShowBinding(MemberBinding binding, Int32 depth, Boolean isPush) {
      if (binding == null) {
        return;
      }
      _Log.Append(isPush ? "+" : "-");
      _Log.Append(" ".PadLeft(3*depth));
      _Log.Append(binding.BindingType.ToString());
      _Log.Append(": [");
      _Log.Append(binding.Member.ToString());
      _Log.Append("] "); 
      _Log.Append("\n");
    }

    #region IEqualityComparer<Expression> Members

    /// <summary>
    /// These IEqualityComparer members let SequenceEqual reuse the structural comparison, including
    /// logging and indentation.
    /// </summary>
    public bool Equals(Expression x, Expression y) {
      return this.CompareExpression(x, y);
    }

    public int GetHashCode(Expression obj) {
      // Hash uses only NodeType and Type, the fields that CompareExpressionCore always checks
      // first, so nodes that compare equal also hash equal.
      return obj == null ? 0 : obj.NodeType.GetHashCode() ^ obj.Type.GetHashCode();
    }

    #endregion

    #region IEqualityComparer<MemberBinding> Members

    public bool Equals(MemberBinding x, MemberBinding y) {
      return this.CompareBinding(x, y);
    }

    public int GetHashCode(MemberBinding obj) {
      return obj == null || obj.Member == null ? 0 : obj.Member.GetHashCode();
    }

    #endregion

    #region IEqualityComparer<ParameterExpression> Members

    public bool Equals(ParameterExpression x, ParameterExpression y) {
      return this.CompareParameter(x, y);
    }

    public int GetHashCode(ParameterExpression obj) {
      // Hashing by Name stays consistent with CompareParameter, which matches on Name alone.
      return obj == null || obj.Name == null ? 0 : obj.Name.GetHashCode();
    }

    #endregion

    #region IEqualityComparer<ElementInit> Members

    public bool Equals(ElementInit x, ElementInit y) {
      return this.CompareInitializer(x, y);
    }

    public int GetHashCode(ElementInit obj) {
      return obj == null || obj.AddMethod == null ? 0 : obj.AddMethod.GetHashCode();
    }

    #endregion

  }
}
