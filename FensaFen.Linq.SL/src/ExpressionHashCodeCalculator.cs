/*
 * Computes a hash code for an expression tree by walking the same node kinds and properties that
 * ExpressionComparer compares. CalculateHashCode creates an instance and calls
 * GetExpressionHashCode. That method mixes the node's NodeType and Type, then dispatches to a
 * GetHashCode* method for the node kind, which recurses into the children and XORs their results
 * together. Null nodes, members and values contribute 0. Unlike the comparer, an unlisted node
 * kind throws instead of producing a value.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.Linq {
  /// <summary>
  /// An ExpressionVisitor that calculates a hash code for an Expression.  Compatible
  /// with the ExpressionComparer
  /// </summary>
  internal class ExpressionHashCodeCalculator {

    /// <summary>
    /// Protected, so instances come only from CalculateHashCode or from a subclass.
    /// </summary>
    protected ExpressionHashCodeCalculator() {
    }

    public static int CalculateHashCode(Expression e) {
      var calc = new ExpressionHashCodeCalculator();
      var value =  calc.GetExpressionHashCode(e);
      return value;
    }

    protected virtual int GetExpressionHashCode(Expression e) {
      if (e == null) {
        return 0;
      }
      // This base value is mixed into every case except MemberAccess, which returns its member
      // hash without it.
      var t = GetHashCode(e.NodeType) ^ GetHashCode(e.Type);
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
        case ExpressionType.RightShift:
        case ExpressionType.Subtract:
        case ExpressionType.SubtractChecked:
        case ExpressionType.Power:
          return t ^ GetHashCodeBinary((BinaryExpression)e);
        case ExpressionType.ArrayLength:
        case ExpressionType.Convert:
        case ExpressionType.Negate:
        case ExpressionType.Not:
        case ExpressionType.Quote:
        case ExpressionType.TypeAs:
        case ExpressionType.ConvertChecked:
        case ExpressionType.NegateChecked:
        case ExpressionType.UnaryPlus:
          return t ^ GetHashCodeUnary((UnaryExpression)e);
        case ExpressionType.TypeIs:
          return t ^ GetHashCodeTypeIs((TypeBinaryExpression)e);
        case ExpressionType.ListInit:
          return t ^ GetHashCodeListInit((ListInitExpression)e);
        case ExpressionType.MemberAccess:
          return GetHashCodeMemberAccess((MemberExpression)e);
        case ExpressionType.MemberInit:
          return t ^ GetHashCodeMemberInit((MemberInitExpression)e);
        case ExpressionType.Call:
          return t ^ GetHashCodeCall((MethodCallExpression)e);
        case ExpressionType.Lambda:
          return t ^ GetHashCodeLambda((LambdaExpression)e);
        case ExpressionType.New:
          return t ^ GetHashCodeNew((NewExpression)e);
        case ExpressionType.NewArrayInit:
        case ExpressionType.NewArrayBounds:
          return t ^ GetHashCodeNewArray((NewArrayExpression)e);
        case ExpressionType.Constant:
          return t ^ GetHashCodeConstant((ConstantExpression)e);
        case ExpressionType.Parameter:
          return t ^ GetHashCodeParameter((ParameterExpression)e);
        case ExpressionType.Conditional:
          return t ^ GetHashCodeConditional((ConditionalExpression)e);
        case ExpressionType.Invoke:
          return t ^ GetExpressionHashCode(((InvocationExpression)e).Expression)
            ^ GetHashCodeExpressions(((InvocationExpression)e).Arguments);
        default:
          // Throws where ExpressionComparer would return false, so a tree containing an unlisted
          // node kind cannot be hashed at all.
          throw new Exception("Unknown Expression type");
      }
    }

    /// <summary>
    /// XOR ignores order, so swapping Left and Right leaves the hash unchanged and a - b hashes
    /// like b - a. Equal hashes do not imply equal trees; ExpressionComparer decides that.
    /// </summary>
    protected virtual int GetHashCodeBinary(BinaryExpression e) {
      return GetExpressionHashCode(e.Left) ^ GetExpressionHashCode(e.Right) ^ GetHashCode(e.Method)
        ^ GetHashCode(e.IsLifted) ^ GetHashCode(e.IsLiftedToNull);
    }


    protected virtual int GetHashCodeTypeIs(TypeBinaryExpression e) {
      return GetExpressionHashCode(e.Expression) ^ GetHashCode(e.TypeOperand);
    }

    protected virtual int GetHashCodeUnary(UnaryExpression e) {
      return GetExpressionHashCode(e.Operand) ^ GetHashCode(e.Method)
        ^ GetHashCode(e.IsLifted) ^ GetHashCode(e.IsLiftedToNull);
    }

    /// <summary>
    /// Hashes the Name only, matching how the comparer matches parameters.
    /// </summary>
    protected virtual int GetHashCodeParameter(ParameterExpression e) {
      return GetHashCode(e.Name);
    }


    /// <summary>
    /// Uses GetHashCode of the boxed value, which fits the comparer's Object.Equals as long as the
    /// value's type keeps Equals and GetHashCode in step.
    /// </summary>
    protected virtual int GetHashCodeConstant(ConstantExpression e) {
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

  
    /// <summary>
    /// CalculateHashCode creates a separate calculator for the target object and yields 0 for the
    /// null Object of a static call, the same as GetExpressionHashCode.
    /// </summary>
    protected virtual int GetHashCodeCall(MethodCallExpression e) {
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
      // The * operator binds tighter than ^, so the IfTrue and IfFalse hashes are multiplied and
      // the product is XORed with the Test hash.
      return GetExpressionHashCode(e.Test) ^ GetExpressionHashCode(e.IfTrue) * GetExpressionHashCode(e.IfFalse);
    }

    /// <summary>
    /// Mixes the binding kind and the member, then adds a kind-specific part; the final else covers
    /// MemberMemberBinding, as in CompareBindingCore.
    /// </summary>
    protected virtual int GetHashCodeBinding(MemberBinding b) {
      if (b == null) return 0;
      var h = GetHashCode(b.BindingType) ^ GetHashCode(b.Member);
      if (b.BindingType == MemberBindingType.Assignment) {
        return h ^ GetHashCodeBindingAssignment((MemberAssignment)b);
      } else if (b.BindingType == MemberBindingType.ListBinding) {
        return h ^ GetHashCodeBindingListBinding((MemberListBinding)b);
      } else {
        return h ^ GetHashCodeBindingMemberBinding((MemberMemberBinding)b);
      }
    }
    protected virtual int GetHashCodeInitializer(ElementInit initializer) {
      // An initializer with no Add method contributes 0, and its arguments are skipped.
      if (initializer.AddMethod == null) return 0;
      var h = GetHashCode(initializer.AddMethod);
      return h ^ GetHashCodeExpressions(initializer.Arguments);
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
    /// Null-tolerant wrapper used for enums, Types, MethodInfos, bools and constant values; null
    /// gives 0.
    /// </summary>
    private int GetHashCode(Object o) {
      if (o == null) {
        return 0;
      }
      return o.GetHashCode();
    }


    /// <summary>
    /// Folds the element hashes with XOR starting from 0, so order is ignored and duplicates
    /// cancel: two arguments that both hash to 7 give 0 ^ 7 ^ 7 = 0, and an empty list also gives
    /// 0.
    /// </summary>
    protected int GetHashCodeExpressions(IEnumerable<Expression> expressions) {
      return expressions
        .Aggregate(0, (hc, expr) => hc ^ GetExpressionHashCode(expr));
    }
    protected int GetHashCodeExpressions(IEnumerable<ParameterExpression> expressions) {
      return expressions
        .Aggregate(0, (hc, expr) => hc ^ GetExpressionHashCode(expr));
    }

    /// <summary>
    /// Applies the same XOR fold as GetHashCodeExpressions to member bindings.
    /// </summary>
    protected virtual int GetHashCodeBindings(IEnumerable<MemberBinding> bindings) {
      return bindings.Aggregate(0, (hc, binding) => hc ^ GetHashCodeBinding(binding));
    }

    protected virtual int GetHashCodeInitializers(IEnumerable<ElementInit> initializers) {
      return initializers.Aggregate(0, (hc, initializer) => hc ^ GetHashCodeInitializer(initializer));

    }
  }


 }
