/*
 * Rewrites LINQ expression trees so that types, methods, constructors and members are replaced by
 * those a TypeTranslator maps them to. Each Visit override asks the translator for a replacement
 * and returns the original node when nothing changed; otherwise it builds a new node from the
 * visited children. Results are memoized per node and per binding, so a node that occurs several
 * times, such as a lambda parameter, always maps to one result object. Visiting a member
 * assignment can add mappings to the translator, and later nodes see those mappings.
 * ParameterReplacementVisitor swaps parameters by lookup in a map, letting one lambda's body be
 * placed inside another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.Linq {
  /// <summary>
  /// Shim expression visitor used to replace Expressions based
  /// on translated types and members
  /// </summary>
  internal class TransformExpressionVisitor : ExpressionVisitor {
    /// <summary>
    /// Keyed by node reference, since Expression does not override Equals. Equal-looking but
    /// distinct nodes get separate entries.
    /// </summary>
    private Dictionary<System.Linq.Expressions.Expression, System.Linq.Expressions.Expression> _expressionMap;
    private Dictionary<System.Linq.Expressions.MemberBinding, System.Linq.Expressions.MemberBinding> _bindingMap;

    public TransformExpressionVisitor() {
      TypeTranslator = new FensaFen.Core.TypeTranslator();
      _expressionMap = new Dictionary<System.Linq.Expressions.Expression, System.Linq.Expressions.Expression>();
      _bindingMap = new Dictionary<System.Linq.Expressions.MemberBinding, System.Linq.Expressions.MemberBinding>();
    }

    /// <summary>
    /// The mappings it holds, including any added during visiting, persist for the life of this
    /// visitor.
    /// </summary>
    public FensaFen.Core.TypeTranslator TypeTranslator { get; internal set; }

    protected override System.Linq.Expressions.Expression VisitExpressionCore(System.Linq.Expressions.Expression expr) {
      System.Linq.Expressions.Expression result;
      // Without the memo, each occurrence of a translated parameter would become a distinct new
      // ParameterExpression. The body and the lambda's parameter list would then refer to
      // different parameter objects.
      if (!ExpressionMap.TryGetValue(expr, out result)) {
        result = base.VisitExpressionCore(expr);
        ExpressionMap.Add(expr, result);
      }
      return result;
    }

    protected override System.Linq.Expressions.MemberBinding VisitBindingCore(System.Linq.Expressions.MemberBinding binding) {
      System.Linq.Expressions.MemberBinding result;
      if (!BindingMap.TryGetValue(binding, out result)) {
        result = base.VisitBindingCore(binding);
        BindingMap.Add(binding, result);
      }
      return result;
    }

    protected virtual Dictionary<System.Linq.Expressions.Expression, System.Linq.Expressions.Expression> ExpressionMap {
      get { return _expressionMap; }
    }

    protected virtual Dictionary<System.Linq.Expressions.MemberBinding, System.Linq.Expressions.MemberBinding> BindingMap {
      get { return _bindingMap; }
    }

    #region Overrides

    protected override System.Linq.Expressions.Expression VisitBinary(System.Linq.Expressions.BinaryExpression be, System.Linq.Expressions.Expression leftExpr, System.Linq.Expressions.Expression rightExpr) {
      // The operator method is translated against the node's result type. The node is rebuilt,
      // with the same node type and lift flag, only if the method or either operand changed.
      var methodInfo = TypeTranslator.TranslateMethod(be.Type, be.Method);
      if (be.Method == methodInfo && be.Left == leftExpr && be.Right == rightExpr) {
        return be;
      }
      return System.Linq.Expressions.Expression.MakeBinary(be.NodeType, leftExpr, rightExpr, be.IsLiftedToNull, methodInfo);
    }

    protected override System.Linq.Expressions.Expression VisitTypeIs(System.Linq.Expressions.TypeBinaryExpression tbe, System.Linq.Expressions.Expression expr) {
      // A type test such as "x is Order" has its tested type translated as well as its operand.
      var newType = TypeTranslator.TranslateType(tbe.TypeOperand);
      if (tbe.TypeOperand == newType && tbe.Expression == expr) {
        return tbe;
      }
      return System.Linq.Expressions.Expression.TypeIs(expr, newType);
    }

    protected override System.Linq.Expressions.Expression VisitUnary(System.Linq.Expressions.UnaryExpression ue, System.Linq.Expressions.Expression operandExpr) {
      // Both the result type and any conversion method are translated, so a cast to a mapped type
      // becomes a cast to its replacement.
      var newType = TypeTranslator.TranslateType(ue.Type);
      var newMethod = TypeTranslator.TranslateMethod(ue.Type, ue.Method);

      if (ue.Method == newMethod && ue.Type == newType && ue.Operand == operandExpr) {
        return ue;
      }

      return System.Linq.Expressions.Expression.MakeUnary(ue.NodeType, operandExpr, newType, newMethod);
    }

    protected override System.Linq.Expressions.Expression VisitParameter(System.Linq.Expressions.ParameterExpression pe) {
      Type newType = TypeTranslator.TranslateType(pe.Type);

      if (pe.Type == newType) {
        return pe;
      }

      // Keeps the parameter's name. The memo ensures every occurrence of pe receives this same new
      // parameter.
      return System.Linq.Expressions.Expression.Parameter(newType, pe.Name);
    }

    protected override System.Linq.Expressions.Expression VisitConstant(System.Linq.Expressions.ConstantExpression ce) {
      Type newType = TypeTranslator.TranslateType(ce.Type);

      if (ce.Type == newType) {
        return ce;
      }

      // The constant's value is kept as is and typed by its runtime type rather than newType. A
      // null value is typed by newType.
      var value = ce.Value;
      if (value == null) {
        return System.Linq.Expressions.Expression.Constant(null, newType);
      }

      return System.Linq.Expressions.Expression.Constant(value, value.GetType());
    }

    protected override System.Linq.Expressions.Expression VisitNewArray(System.Linq.Expressions.NewArrayExpression nae, IEnumerable<System.Linq.Expressions.Expression> expressions) {
      // The element type is read from the translated array type, and the bounds or initializer
      // form of the original node is kept.
      var newType = TypeTranslator.TranslateType(nae.Type);

      if (nae.Type == newType && nae.Expressions.SequenceEqual(expressions)) {
        return nae;
      }

      if (nae.NodeType == System.Linq.Expressions.ExpressionType.NewArrayBounds) {
        return System.Linq.Expressions.Expression.NewArrayBounds(newType.GetElementType(), expressions);
      }
      return System.Linq.Expressions.Expression.NewArrayInit(newType.GetElementType(), expressions);
    }

    protected override System.Linq.Expressions.Expression VisitNew(System.Linq.Expressions.NewExpression ne, IEnumerable<System.Linq.Expressions.Expression> argExpressions) {
      var typeArray = argExpressions.Select(e => e.Type).ToArray();
      // The constructor is chosen from the types of the already-visited arguments, so arguments
      // whose types were translated select the matching constructor.
      var ctorInfo = TypeTranslator.TranslateConstructor(ne.Constructor, typeArray);

      if (ne.Constructor == ctorInfo && ne.Arguments.SequenceEqual(argExpressions)) {
        return ne;
      }

      // Dynamic types get their member list from DynamicTypeInfo. Ordinary types follow the
      // original node's members, matched by name, or get none when it has none.
      if (FensaFen.Core.DynamicTypeInfo.IsDynamicType(ctorInfo.DeclaringType)) {
        var typeInfo = FensaFen.Core.DynamicTypeInfo.GetTypeInfoByDynamicTypeName(ctorInfo.DeclaringType.Name);
        return System.Linq.Expressions.Expression.New(ctorInfo, argExpressions, typeInfo.Properties.ToArray());
      }

      if (ne.Members == null) {
        return System.Linq.Expressions.Expression.New(ctorInfo, argExpressions);
      }
      // Members given as getters named "get_X" are looked up as property X on the new declaring
      // type; other names are looked up unchanged.
      var members = ne.Members.Select(m => (System.Reflection.MemberInfo)ctorInfo.DeclaringType.GetProperty(m.Name.StartsWith("get_") ? m.Name.Substring(4) : m.Name)).ToArray();
      return System.Linq.Expressions.Expression.New(ctorInfo, argExpressions, members);
    }

    protected override System.Linq.Expressions.Expression VisitLambda(System.Linq.Expressions.LambdaExpression le, System.Linq.Expressions.Expression bodyExpr, IEnumerable<System.Linq.Expressions.ParameterExpression> parameterExpressions) {
      // The delegate type is translated too, so a Func<A, bool> lambda over a mapped A becomes a
      // Func<B, bool> over its replacement.
      var newType = TypeTranslator.TranslateType(le.Type);

      if (le.Body == bodyExpr && le.Type == newType && le.Parameters.SequenceEqual(parameterExpressions)) {
        return le;
      }

      return System.Linq.Expressions.Expression.Lambda(newType, bodyExpr, parameterExpressions.ToArray());
    }

    protected override System.Linq.Expressions.Expression VisitCall(System.Linq.Expressions.MethodCallExpression mce, System.Linq.Expressions.Expression objectExpr, IEnumerable<System.Linq.Expressions.Expression> argExpressions) {
      var methodInfo = TypeTranslator.TranslateMethod(mce.Type, mce.Method);

      if (mce.Method == methodInfo && mce.Object == objectExpr && mce.Arguments.SequenceEqual(argExpressions)) {
        return mce;
      }

      // A null instance means a static call, which needs the static overload of Expression.Call.
      if (objectExpr == null) {
        return System.Linq.Expressions.Expression.Call(methodInfo, argExpressions.ToArray());
      } else {
        return System.Linq.Expressions.Expression.Call(objectExpr, methodInfo, argExpressions.ToArray());
      }
    }

    protected override System.Linq.Expressions.Expression VisitMemberInit(System.Linq.Expressions.MemberInitExpression mie, System.Linq.Expressions.Expression newExpr, IEnumerable<System.Linq.Expressions.MemberBinding> bindings) {
      if (mie.NewExpression == newExpr && mie.Bindings.SequenceEqual(bindings)) {
        return mie;
      }

      // If a binding's member belongs to a type other than the new expression's, the cached
      // results for the new expression and the bindings are dropped. Both are then visited again,
      // bindings first, so mappings added while visiting the bindings apply when the constructor
      // is translated again.
      if (bindings.Any(b => newExpr.Type != b.Member.DeclaringType)) {
        // Without these removals the memo would hand back the same results from the first pass.
        ExpressionMap.Remove(mie.NewExpression);
        mie.Bindings.ForEach(b => BindingMap.Remove(b));

        bindings = VisitBindings(mie.Bindings);
        newExpr = Visit(mie.NewExpression);
      }

      return System.Linq.Expressions.Expression.MemberInit((System.Linq.Expressions.NewExpression)newExpr, bindings.ToArray());
    }

    protected override System.Linq.Expressions.Expression VisitMemberAccess(System.Linq.Expressions.MemberExpression me, System.Linq.Expressions.Expression expr) {
      // Static member access has no instance whose type could guide translation, so it is kept
      // unchanged.
      if (me.Expression == null) return me;

      // Translated against the original instance's type rather than the visited one's.
      var newMemberInfo = TypeTranslator.TranslateMember(me.Expression.Type, me.Member);
      if (me.Expression == expr && me.Member == newMemberInfo) {
        return me;
      }
      return System.Linq.Expressions.Expression.MakeMemberAccess(expr, newMemberInfo);
    }

    protected override System.Linq.Expressions.Expression VisitListInit(System.Linq.Expressions.ListInitExpression lie, System.Linq.Expressions.Expression newExpr, IEnumerable<System.Linq.Expressions.ElementInit> initializers) {
      if (lie.NewExpression == newExpr && lie.Initializers.SequenceEqual(initializers)) {
        return lie;
      }
      return System.Linq.Expressions.Expression.ListInit((System.Linq.Expressions.NewExpression)newExpr, initializers);
    }

    protected override System.Linq.Expressions.Expression VisitConditional(System.Linq.Expressions.ConditionalExpression ce, System.Linq.Expressions.Expression testExpr, System.Linq.Expressions.Expression ifTrueExpr, System.Linq.Expressions.Expression ifFalseExpr) {
      if (ce.Test == testExpr && ce.IfTrue == ifTrueExpr && ce.IfFalse == ifFalseExpr) {
        return ce;
      }
      return System.Linq.Expressions.Expression.Condition(testExpr, ifTrueExpr, ifFalseExpr);
    }

    protected override System.Linq.Expressions.MemberBinding VisitBindingMemberBinding(System.Linq.Expressions.MemberMemberBinding binding, IEnumerable<System.Linq.Expressions.MemberBinding> bindings) {
      // Passes null for the type, so the translator works from the member alone.
      var newMemberInfo = TypeTranslator.TranslateMember(null, binding.Member);

      if (binding.Member == newMemberInfo && binding.Bindings.SequenceEqual(bindings)) {
        return binding;
      }
      return System.Linq.Expressions.Expression.MemberBind(newMemberInfo, bindings);
    }

    protected override System.Linq.Expressions.MemberBinding VisitBindingListBinding(System.Linq.Expressions.MemberListBinding binding, IEnumerable<System.Linq.Expressions.ElementInit> initializers) {
      var newMemberInfo = TypeTranslator.TranslateMember(null, binding.Member);

      if (binding.Member == newMemberInfo && binding.Initializers.SequenceEqual(initializers)) {
        return binding;
      }
      return System.Linq.Expressions.Expression.ListBind(newMemberInfo, initializers);
    }

    /// <summary>
    /// Reads the declared type of the assigned property or field; other member kinds throw. When
    /// the translator has no mapping for that type and the assigned value's type differs, it
    /// records one. Assigning an OrderDto value to an Order property adds Order to OrderDto, and
    /// that mapping stays in the shared translator for later nodes.
    /// </summary>
    protected override System.Linq.Expressions.MemberBinding VisitBindingAssignment(System.Linq.Expressions.MemberAssignment binding, System.Linq.Expressions.Expression expr) {
      Type memberInfoType;

      var propertyInfo = binding.Member as System.Reflection.PropertyInfo;
      if (propertyInfo != null) {
        memberInfoType = propertyInfo.PropertyType;
      } else if (binding.Member is System.Reflection.FieldInfo) {
        memberInfoType = ((System.Reflection.FieldInfo) binding.Member).FieldType;
      } else {
        throw new Exception("Unable to resolve VisitBindingAssignment");
      }
      var exprType = expr.Type;
      if (!TypeTranslator.ContainsType(memberInfoType) && memberInfoType != exprType) {
        TypeTranslator.AddMapping(memberInfoType, exprType);
      }

      var newMemberInfo = TypeTranslator.TranslateMember(null, binding.Member);

      if (binding.Member == newMemberInfo && binding.Expression == expr) {
        return binding;
      }
      return System.Linq.Expressions.Expression.Bind(newMemberInfo, expr);
    }

    protected override System.Linq.Expressions.ElementInit VisitInitializer(System.Linq.Expressions.ElementInit initializer, IEnumerable<System.Linq.Expressions.Expression> arguments) {
      // The Add method of a collection initializer is translated against its own declaring type.
      var methodInfo = TypeTranslator.TranslateMethod(initializer.AddMethod.DeclaringType, initializer.AddMethod);

      if (initializer.AddMethod == methodInfo && initializer.Arguments.SequenceEqual(arguments)) {
        return initializer;
      }

      return System.Linq.Expressions.Expression.ElementInit(methodInfo, arguments);
    }

    #endregion
  }

  /// <summary>
  /// Visitor is used to perform compose (as in function composition) expressions by 
  /// taking the body of one lambda expression and inserting it into another.
  ///  
  /// This can be especially useful in situations where expressions have to be
  /// composed differently in an expression tree according to which LINQ
  /// expression methods have been applied to them.
  /// </summary>
  internal class ParameterReplacementVisitor : TransformExpressionVisitor {
    public ParameterReplacementVisitor() {
      // Starts empty; callers fill it before visiting.
      ParameterMap = new Dictionary<System.Linq.Expressions.ParameterExpression, System.Linq.Expressions.ParameterExpression>();
    }

    /// <summary>
    /// Maps each original parameter expression to the parameter expression
    /// that replaces it.
    /// </summary>
    public Dictionary<System.Linq.Expressions.ParameterExpression, System.Linq.Expressions.ParameterExpression> ParameterMap { get; private set; }

    /// <summary>
    /// Mapped parameters are replaced by reference and others are left alone, with no type
    /// translation. The inherited memo keeps the first answer for each node, so the map must be
    /// complete before the first Visit call.
    /// </summary>
    protected override System.Linq.Expressions.Expression VisitParameter(System.Linq.Expressions.ParameterExpression pe) {
      System.Linq.Expressions.ParameterExpression newParameterExpr;
      if (ParameterMap.TryGetValue(pe, out newParameterExpr)) {
        return newParameterExpr;
      } else {
        return pe;
      }
    }
  }
}
