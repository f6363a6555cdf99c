/*
 * Computes an Int32 hash for an expression tree by recursing through its nodes and XOR-combining
 * the hashes of their parts. GetExpressionHashCode hashes each node's NodeType and Type, then
 * dispatches on the node type to a per-kind method. That method calls back into
 * GetExpressionHashCode for child expressions, and into the sequence folds for argument,
 * parameter, binding and initializer lists. The per-kind methods are protected virtual so a
 * subclass can change how one node kind is hashed, and CalculateHashCode is the static entry
 * point. Null nodes, members and values hash to 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace FensaFen.Linq {
  /// <summary>
  /// A recursive search through the expression tree to caculate the hashcode.
  /// </summary>
  internal class ExpressionHashCodeCalculator {
      /// <summary>
      /// Protected, so instances come only from CalculateHashCode or from a subclass.
      /// </summary>
      protected ExpressionHashCodeCalculator() {}

      public static int CalculateHashCode(Expression e) {
          var ehcc = new ExpressionHashCodeCalculator();
          var i = ehcc.GetExpressionHashCode(e);
          return i;
      }

      protected virtual int GetExpressionHashCode(Expression e) {
          if (e == null) return 0;
          // Every non-null node starts from its NodeType and result Type, so two nodes with the
          // same shape but different result types usually hash differently.
          var hash = GetHashCode(e.NodeType) ^ GetHashCode(e.Type);
          switch (e.NodeType) {
              //BinaryExpression.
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
                  // All binary operators share one handler, so the operator itself is told apart
                  // only through the NodeType already folded into hash.
                  return hash ^ GetHashCodeBinary((BinaryExpression)e);
              //UnaryExpression.
              case ExpressionType.ArrayLength:
              case ExpressionType.Convert:
              case ExpressionType.Negate:
              case ExpressionType.Not:
              case ExpressionType.Quote:
              case ExpressionType.TypeAs:
              case ExpressionType.ConvertChecked:
              case ExpressionType.NegateChecked:
              case ExpressionType.UnaryPlus:
                  return hash ^ GetHashCodeUnary((UnaryExpression)e);
              case ExpressionType.TypeIs:
                  return hash ^ GetHashCodeTypeIs((TypeBinaryExpression)e);
              //Other expression type.
              case ExpressionType.ListInit:
                  return hash ^ GetHashCodeListInit((ListInitExpression)e);
              case ExpressionType.MemberAccess:
                  return GetHashCodeMemberAccess((MemberExpression)e);
              case ExpressionType.MemberInit:
                  return hash ^ GetHashCodeMemberInit((MemberInitExpression)e);
              case ExpressionType.Call:
                  return hash ^ GetHashCodeCall((MethodCallExpression)e);
              case ExpressionType.Lambda:
                  return hash ^ GetHashCodeLambda((LambdaExpression)e);
              case ExpressionType.New:
                  return hash ^ GetHashCodeNew((NewExpression)e);
              case ExpressionType.NewArrayInit:
              case ExpressionType.NewArrayBounds:
                  return hash ^ GetHashCodeNewArray((NewArrayExpression)e);
              case ExpressionType.Constant:
                  return hash ^ GetHashCodeConstant((ConstantExpression)e);
              case ExpressionType.Parameter:
                  return hash ^ GetHashCodeParameter((ParameterExpression)e);
              case ExpressionType.Conditional:
                  return hash ^ GetHashCodeConditional((ConditionalExpression)e);
              case ExpressionType.Invoke:
                  return hash ^ GetExpressionHashCode(((InvocationExpression)e).Expression)
                      ^ GetHashCodeExpressions(((InvocationExpression)e).Arguments);
              default:
                  // Any other node type throws, so a tree that contains one anywhere fails as a
                  // whole instead of getting a partial hash.
                  throw new Exception("Unknown Expression type");
          }
      }
      
      protected virtual int GetHashCodeBinary(BinaryExpression e) {
          // Left and Right are combined with XOR, which ignores order, so swapping the operands of
          // the same operator gives the same value.
          return GetExpressionHashCode(e.Left) ^ GetExpressionHashCode(e.Right) ^ GetHashCode(e.Method) ^ GetHashCode(e.IsLifted) ^ GetHashCode(e.IsLiftedToNull);
      }

      protected virtual int GetHashCodeTypeIs(TypeBinaryExpression e) {
          return GetExpressionHashCode(e.Expression) ^ GetHashCode(e.TypeOperand);
      }

      protected virtual int GetHashCodeUnary(UnaryExpression e) {
          return GetExpressionHashCode(e.Operand) ^ GetHashCode(e.Method) ^ GetHashCode(e.IsLifted) ^ GetHashCode(e.IsLiftedToNull);
      }

      protected virtual int GetHashCodeParameter(ParameterExpression e) {
          // Parameters are hashed by name only, so two separate ParameterExpression objects both
          // named x hash alike, and an unnamed parameter contributes 0 here.
          return GetHashCode(e.Name);
      }

      protected virtual int GetHashCodeConstant(ConstantExpression e) {
          // Uses the value's own GetHashCode. A null constant contributes 0, and only the node
          // type and Type in the caller's hash set it apart.
          return GetHashCode(e.Value);
      }

      protected virtual int GetHashCodeNewArray(NewArrayExpression e) {
          return GetHashCodeExpressions(e.Expressions);
      }

      protected virtual int GetHashCodeNew(NewExpression e) {
          return GetHashCodeExpressions(e.Arguments) ^ GetHashCode(e.Constructor);
      }

      protected virtual int GetHashCodeLambda(LambdaExpression e) {
          return GetExpressionHashCode(e.Body) ^ GetHashCodeExpressions(e.Parameters);
      }

      protected virtual int GetHashCodeCall(MethodCallExpression e) {
          // The target goes through the static CalculateHashCode, so a new instance of this base
          // class hashes it rather than this instance. For a static method Object is null and
          // contributes 0.
          return CalculateHashCode(e.Object) ^ GetHashCodeExpressions(e.Arguments) ^ GetHashCode(e.Method);
      }

      protected virtual int GetHashCodeMemberInit(MemberInitExpression e) {
          return GetHashCodeBindings(e.Bindings) ^ GetExpressionHashCode(e.NewExpression);
      }

      protected virtual int GetHashCodeMemberAccess(MemberExpression e) {
          return GetExpressionHashCode(e.Expression) ^ GetHashCode(e.Member);

      }

      protected virtual int GetHashCodeListInit(ListInitExpression e) {
          return GetExpressionHashCode(e.NewExpression) ^ GetHashCodeInitializers(e.Initializers);
      }

      protected virtual int GetHashCodeConditional(ConditionalExpression e) {
          // Multiplication binds tighter than XOR, so this is Test ^ (IfTrue * IfFalse). With
          // hashes 5, 3 and 4 the result is 5 ^ 12 = 9.
          return GetExpressionHashCode(e.Test) ^ GetExpressionHashCode(e.IfTrue) * GetExpressionHashCode(e.IfFalse);
      }

      protected virtual int GetHashCodeBinding(MemberBinding b) {
          if (b == null) return 0;
          int hash = GetHashCode(b.BindingType) ^ GetHashCode(b.Member);
          if (b.BindingType == MemberBindingType.Assignment)
              return hash ^ GetHashCodeBindingAssignment((MemberAssignment)b);
          if (b.BindingType == MemberBindingType.ListBinding)
              return hash ^ GetHashCodeBindingListBinding((MemberListBinding)b);
          // Anything that is neither Assignment nor ListBinding is taken to be a
          // MemberMemberBinding and cast as such.
          return hash ^ GetHashCodeBindingMemberBinding((MemberMemberBinding)b);
      }

      protected virtual int GetHashCodeInitializer(ElementInit initializer) {
          // An initializer without an Add method hashes to 0, and its arguments are then never
          // visited.
          if (initializer.AddMethod == null) return 0;
          var hash = GetHashCode(initializer.AddMethod);
          return hash ^ GetHashCodeExpressions(initializer.Arguments);
      }

      protected virtual int GetHashCodeBindingMemberBinding(MemberMemberBinding b) {
          return GetHashCodeBindings(b.Bindings);
      }

      protected virtual int GetHashCodeBindingListBinding(MemberListBinding b) {
          return GetHashCodeInitializers(b.Initializers);
      }

      protected virtual int GetHashCodeBindingAssignment(MemberAssignment binding) {
          return GetExpressionHashCode(binding.Expression);
      }

      /// <summary>
      /// Null-tolerant wrapper used for every non-expression part: types, members, methods, flags,
      /// names and values.
      /// </summary>
      private int GetHashCode(object o) {
          if (o == null) return 0;
          return o.GetHashCode();
      }

      protected int GetHashCodeExpressions(IEnumerable<Expression> expressions) {
          // XOR fold starting at 0. An empty sequence gives 0, element order does not matter, and
          // two equal hashes cancel, so [h, h] folds to 0.
          return expressions.Aggregate(0, (hc, expr) => hc ^ GetExpressionHashCode(expr));
      }

      protected int GetHashCodeExpressions(IEnumerable<ParameterExpression> expressions) {
          // Same fold for parameter lists, so lambda parameters are hashed through
          // GetHashCodeParameter, that is, by name.
          return expressions.Aggregate(0, (hc, expr) => hc ^ GetExpressionHashCode(expr));
      }

      protected virtual int GetHashCodeBindings(IEnumerable<MemberBinding> bindings) {
          // Null bindings in the sequence contribute 0 through the null check in
          // GetHashCodeBinding.
          return bindings.Aggregate(0, (hc, binding) => hc ^ GetHashCodeBinding(binding));
      }

      protected virtual int GetHashCodeInitializers(IEnumerable<ElementInit> initializers) {
          // Same order-independent XOR fold, used both for ListInit nodes and for list bindings.
          return initializers.Aggregate(0, (hc, initializer) => hc ^ GetHashCodeInitializer(initializer));
      }
  }
}
