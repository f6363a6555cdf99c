/*
 * Rewrites calls to EntityQueryExtensions methods in an expression tree into calls to the matching
 * System.Linq.Queryable methods and leaves all other calls as they are. For each visited call,
 * TranslateMethod picks the target method. VisitCall then rebuilds the node only when the method,
 * the target object or the arguments changed. A match is found by method name and by parameter
 * types reduced to open generic forms, and the result is then closed over the original method's
 * type arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using FensaFen.Core;
using FensaFen.Linq;

namespace FensaFen.EntityModel {

  internal class QueryableTransformVisitor : TransformExpressionVisitor {

    public QueryableTransformVisitor() : base() {
    }

    protected override Expression VisitCall(MethodCallExpression mce, Expression objectExpr, IEnumerable<Expression> argExpressions) {
      var mi = QueryableTransformVisitor.TranslateMethod(mce.Method);
      // Returning the existing node when nothing changed avoids allocating a new node and keeps
      // the tree's identity unchanged.
      if (mce.Method == mi && mce.Object == objectExpr && mce.Arguments.SequenceEqual(argExpressions)) {
        return mce;
      } else {
        return (objectExpr == null) ?
          Expression.Call(mi, argExpressions.ToArray()) :
          Expression.Call(objectExpr, mi, argExpressions.ToArray());
      }
    }

    internal static MethodInfo TranslateMethod(MethodInfo method) {
      var declType = method.DeclaringType;
      if (declType == typeof(EntityQueryExtensions)) {
        return FindMatchingQueryableMethod(method);
      }
      return method;
    }

    private static MethodInfo FindMatchingQueryableMethod(MethodInfo method) {
      // find matching method among all queryable methods;
      var paramTypes = method.GetParameters().Select(p => TransformQueryableType(p.ParameterType)).ToArray();
      var queryableMethod = TypeFns.FindMethod(typeof(Queryable), method.Name, BindingFlags.Static | BindingFlags.Public, paramTypes);
      // note returns IQueryable method and generic param types match that of input types; fix up.
      var otherQueryableMethod = queryableMethod.MakeGenericMethod(method.GetGenericArguments());
      return otherQueryableMethod;
    }

    /// <summary>
    /// For example, a generic parameter type that IsGenericQueryableType accepts becomes
    /// IQueryable&lt;&gt;, and Expression&lt;Func&lt;C,bool&gt;&gt; becomes the open
    /// Expression&lt;&gt;.
    /// </summary>
    private static Type TransformQueryableType(Type t) {
      if (!t.IsGenericType) return t;
      if (TypeFns.IsGenericQueryableType(t)) {
        return typeof(IQueryable<>);
      } else {
        return t.GetGenericTypeDefinition();
      }
    }
  }
}
