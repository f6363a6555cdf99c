/*
 * Rebuilds a LINQ expression tree so that the types, methods, constructors and members named in it
 * pass through a TypeTranslator, one node at a time. Each Visit override receives the node's
 * already-visited children and asks the translator for the translated type or member. When nothing
 * changed by reference it returns the original node; otherwise it builds a new node with the
 * Expression factory. Results are memoized per node and per binding in two dictionaries, and
 * member assignments can add type mappings to the translator while the walk runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using FensaFen.Core;

namespace FensaFen.Linq {
  class TransformExpressionVisitor : ExpressionVisitor {
        
    /// <summary>
    /// Maps each original node to its transformed node; keys compare by reference, since Expression
    /// does not override Equals.
    /// </summary>
    Dictionary<Expression, Expression> _expressionMap;
    Dictionary<MemberBinding, MemberBinding> _bindingMap;
      
    public TransformExpressionVisitor() {
      TypeTranslator = new TypeTranslator();
      _expressionMap = new Dictionary<Expression, Expression>();
      _bindingMap = new Dictionary<MemberBinding, MemberBinding>(); 
    }

    public TypeTranslator TypeTranslator {get; internal set;}
     
    /// <summary>
    /// Each node instance is transformed once and later occurrences reuse the result. Without this,
    /// VisitParameter would build a separate ParameterExpression at every occurrence of one
    /// translated parameter, and those nodes would not be the same parameter.
    /// </summary>
    protected override Expression VisitExpressionCore(Expression expr) {
      Expression result;
      if (!ExpressionMap.TryGetValue(expr, out result)) {
        result = base.VisitExpressionCore(expr);
        ExpressionMap.Add(expr, result);
      }
      return result;
    }

    protected override MemberBinding VisitBindingCore(MemberBinding binding) {
      MemberBinding result;
      if (!BindingMap.TryGetValue(binding, out result)) {
        result = base.VisitBindingCore(binding);
        BindingMap.Add(binding, result);
      }
      return result;
    }

    /// <summary>
    /// These are virtual so a subclass can supply its own maps; VisitMemberInit removes entries
    /// from them to force nodes to be visited again.
    /// </summary>
    protected virtual Dictionary<Expression, Expression> ExpressionMap {
      get { return _expressionMap; }
    }
    
    protected virtual Dictionary<MemberBinding, MemberBinding> BindingMap {
      get { return _bindingMap; }
    }

    /// <summary>
    /// The translator receives the result type and the operator method, which is null for built-in
    /// operators; MakeBinary keeps the node type and IsLiftedToNull from the original.
    /// </summary>
    protected override Expression VisitBinary(BinaryExpression be, Expression leftExpr, Expression rightExpr) {
      
      var method = TypeTranslator.TranslateMethod(be.Type, be.Method);
      if ( be.Method == method && be.Left == leftExpr && be.Right == rightExpr) {
        return be;
      } else {
        return Expression.MakeBinary(be.NodeType, leftExpr, rightExpr, be.IsLiftedToNull, method);
      }
    }

    protected override Expression VisitTypeIs(TypeBinaryExpression tbe, Expression expr) {
      // note that 'tbe.TypeOperand' is all we need here. 
      var type = TypeTranslator.TranslateType(tbe.TypeOperand);
      if (tbe.TypeOperand == type && tbe.Expression == expr) {
        return tbe;
      } else {
        return Expression.TypeIs(expr, type);
      }

    }

    /// <summary>
    /// Both the result type and the operator method are translated, so a Convert to a translated
    /// type is rebuilt to target the new type.
    /// </summary>
    protected override Expression VisitUnary(UnaryExpression ue, Expression operandExpr) {
      var type = TypeTranslator.TranslateType(ue.Type);
      var method = TypeTranslator.TranslateMethod(ue.Type, ue.Method);
      if ( ue.Method == method && ue.Type == type && ue.Operand == operandExpr) {
        return ue;
      } else {
        return Expression.MakeUnary(ue.NodeType, operandExpr, type, method);
      }
    }

    protected override Expression VisitParameter(ParameterExpression pe) {
      var type = TypeTranslator.TranslateType(pe.Type);
      if (type == pe.Type) {
        return pe;
      } else {
        return Expression.Parameter(type, pe.Name);
      }
    }

    protected override Expression VisitConstant(ConstantExpression ce) {
      var type = TypeTranslator.TranslateType(ce.Type);
      if (type == ce.Type) {
        return ce;
      } else {
        // This is a complicated case to handle - and requires reflection
        // The basic problem is that the ce.Value will be dynamic type fixed up, but the value itself will not be.
        // We can't simply use the form Expression.Constant(ce.Value, type) because while this seems to work - you will get an exception upon evauation
        // that the Expression.Value.GetType() does not match type arguement of the Expression ( in this case type).
        // So what we need to do in this case is to create a re-constituted copy of the object before using it in the Expression.Constant
        // this is hard because we don't really understand the implications - finding a constructor is not sufficient - 
        // constructors can throw exceptions in arbitrary places.
        var value = ce.Value;
        // A null value can take the translated type directly; a non-null value is typed by its own
        // runtime type rather than the translated type, which keeps Expression.Constant's type
        // check satisfied.
        if (value == null) {
          return Expression.Constant(null, type);
        }
        return Expression.Constant(value, value.GetType());
      }
    }

    /// <summary>
    /// The element type is taken from the translated array type. NewArrayBounds receives the
    /// dimension lengths as expressions, and NewArrayInit receives the element values.
    /// </summary>
    protected override Expression VisitNewArray(NewArrayExpression nae, IEnumerable<Expression> expressions) {
      var type = TypeTranslator.TranslateType(nae.Type);
      if (nae.Type == type && nae.Expressions.SequenceEqual(expressions)) {
        return nae;
      } else if (nae.NodeType == ExpressionType.NewArrayBounds) {
        return Expression.NewArrayBounds(type.GetElementType(), expressions);
      } else {
        return Expression.NewArrayInit(type.GetElementType(), expressions);
      }
    }

    protected override Expression VisitNew(NewExpression ne, IEnumerable<Expression> argExpressions) {
      // The types of the visited arguments, not the original ones, are passed with the original
      // constructor to TranslateConstructor.
      var methodArgTypes = argExpressions.Select(e => e.Type).ToArray();
      var methodInfo = TypeTranslator.TranslateConstructor(ne.Constructor, methodArgTypes);
      if (ne.Constructor == methodInfo && ne.Arguments.SequenceEqual(argExpressions)) {
        return ne;
      } else {
        // Expression.New with members requires one member per argument, in argument order. For
        // dynamic types they come from DynamicTypeInfo; otherwise they follow the original node's
        // members, matched by name on the declaring type, or are omitted when it has none.
        if (DynamicTypeInfo.IsDynamicType(methodInfo.DeclaringType)) {
          var dti = DynamicTypeInfo.FindByDynamicTypeName(methodInfo.DeclaringType.Name);
          return Expression.New(methodInfo, argExpressions, dti.Properties.ToArray());
        } else if (ne.Members == null) {
          return Expression.New(methodInfo, argExpressions);
        } else {
          // Members may be recorded as get_ accessor methods, so the prefix is stripped and the
          // property with the same name on the new declaring type is used; get_Name becomes Name.
          var members = ne.Members.Select(m => (MemberInfo)methodInfo.DeclaringType.GetProperty(m.Name.StartsWith("get_") ? m.Name.Substring(4) : m.Name)).ToArray();
          return Expression.New(methodInfo, argExpressions, members);
        }
      }
    }

    protected override Expression VisitLambda(LambdaExpression le, Expression bodyExpr, IEnumerable<ParameterExpression> parameterExpressions) {
      // Note that le.Parameters is not 'visited'.
      var type = TypeTranslator.TranslateType(le.Type);
      if (le.Body == bodyExpr && le.Type == type && le.Parameters.SequenceEqual(parameterExpressions)) {
        return le;
      } else {
        return Expression.Lambda(type, bodyExpr, parameterExpressions.ToArray());
        
      }
    }

    protected override Expression VisitCall(MethodCallExpression mce, Expression objectExpr, IEnumerable<Expression> argExpressions) {
      var methodInfo = TypeTranslator.TranslateMethod(mce.Type, mce.Method);
      if (mce.Method == methodInfo && mce.Object == objectExpr && mce.Arguments.SequenceEqual(argExpressions)) {
        return mce;
      } else {
        // A static call has a null objectExpr and uses the Call overload that takes no instance.
        if (objectExpr == null) {
          return Expression.Call(methodInfo, argExpressions.ToArray());
        } else {
          return Expression.Call(objectExpr, methodInfo, argExpressions.ToArray());
        }
      }
    }

    protected override Expression VisitMemberInit(MemberInitExpression mie, Expression newExpr, IEnumerable<MemberBinding> bindings) {
      
      // see 'Clean up' comment below
      if (mie.NewExpression == newExpr && mie.Bindings.SequenceEqual(bindings)) {
        return mie;
      } else {
        
        // Clean up an obsolete initializer.
        var baseInitNeeded = bindings.Any(b => newExpr.Type != b.Member.DeclaringType);
        // This is true when any binding's member is declared on a type other than the new
        // expression's type. The cached results for the original new expression and bindings are
        // then dropped and both are visited again, bindings first, so that mappings added by
        // VisitBindingAssignment are in place when the new expression is translated.
        if (baseInitNeeded) {
          ExpressionMap.Remove(mie.NewExpression);
          mie.Bindings.ForEach(b => BindingMap.Remove(b));
          bindings = VisitBindings(mie.Bindings);
          newExpr = Visit(mie.NewExpression);
        }
        return Expression.MemberInit((NewExpression)newExpr, bindings.ToArray());
      }
    }

    protected override Expression VisitMemberAccess(MemberExpression me, Expression expr) {
      // Static member access has no instance expression and is returned untranslated.
      if (me.Expression == null) {
        return me;
      }
      // The member is translated against the original instance's type, not the type of the visited
      // expr.
      var member = TypeTranslator.TranslateMember(me.Expression.Type, me.Member);
      if (me.Expression == expr && me.Member == member) {
        return me;
      } else {
        return Expression.MakeMemberAccess(expr, member);
      }
    }

    protected override Expression VisitListInit(ListInitExpression lie, Expression newExpr, IEnumerable<ElementInit> initializers) {
      if (lie.NewExpression == newExpr && lie.Initializers.SequenceEqual(initializers)) {
        return lie;
      } else {
        // The cast relies on the visited new expression still being a NewExpression.
        return Expression.ListInit( (NewExpression)newExpr, initializers);
      }
    }

    protected override Expression VisitConditional(ConditionalExpression ce, Expression testExpr, Expression ifTrueExpr, Expression ifFalseExpr) {
      if (ce.Test == testExpr && ce.IfTrue == ifTrueExpr && ce.IfFalse == ifFalseExpr) {
        return ce;
      } else {
        return Expression.Condition(testExpr, ifTrueExpr, ifFalseExpr);
      }
    }

    protected override MemberBinding VisitBindingMemberBinding(MemberMemberBinding binding, IEnumerable<MemberBinding> bindings) {
      // Passing null as the type leaves binding.Member as the only input to the translation; the
      // same holds for list bindings below.
      var member = TypeTranslator.TranslateMember(null, binding.Member);
      if (binding.Member == member && binding.Bindings.SequenceEqual(bindings)) {
        return binding;
      } else {
        return Expression.MemberBind(member, bindings);
      }

    }

    protected override MemberBinding VisitBindingListBinding(MemberListBinding binding, IEnumerable<ElementInit> initializers) {
      var member = TypeTranslator.TranslateMember(null, binding.Member);
      if (binding.Member == member && binding.Initializers.SequenceEqual(initializers)) {
        return binding;
      } else {
        return Expression.ListBind(member, initializers);
      }
    }

    protected override MemberBinding VisitBindingAssignment(MemberAssignment binding, Expression expr) {
      // This is an odd one - the member binding - the route to the property has to be updated first.
      Type memberType;
      var prop = binding.Member as PropertyInfo;
      if (prop != null) {
        memberType = prop.PropertyType;
      } else if (binding.Member is FieldInfo) {
        memberType = ((FieldInfo)binding.Member).FieldType;
      } else {
        // Only properties and fields can be assigned in an initializer; any other member kind
        // throws.
        throw new Exception("Unable to resolve VisitBindingAssignment");
      }
      var exprType = expr.Type;
      // A mapping is added only when the translator does not already know the member's type and
      // that type differs from the assigned value's type. For example, a member of type A assigned
      // an expression of type B adds A to B before the member itself is translated below.
      var needsMap = !TypeTranslator.ContainsType(memberType) && (memberType != exprType);
      if (needsMap) {
        TypeTranslator.AddMapping(memberType, exprType);
      }
      var member = TypeTranslator.TranslateMember(null, binding.Member);
      if (binding.Member == member && binding.Expression == expr) {
        return binding;
      } else {
        return Expression.Bind(member, expr);
      }
    }

    protected override ElementInit VisitInitializer(ElementInit initializer, IEnumerable<Expression> arguments) {
      // The Add method is translated against its own declaring type, not against the type of the
      // list being initialized.
      var method = TypeTranslator.TranslateMethod(initializer.AddMethod.DeclaringType, initializer.AddMethod);
      if (initializer.AddMethod == method && initializer.Arguments.SequenceEqual(arguments)) {
        return initializer;
      } else {
        return Expression.ElementInit(method, arguments);
      }
    }

  }
}
