/*
 * Rewrites expression trees so that calls to EntityQueryExtensions methods become calls to the
 * matching System.Linq.Queryable methods. VisitCall receives the already visited target and
 * arguments, asks TranslateMethod for the replacement method and rebuilds the call.
 * FindMatchingQueryableMethod finds the Queryable overload by name and by parameter types reduced
 * to generic definitions. It then closes that overload over the original method's generic
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using FensaFen.Core;
using FensaFen.EntityModel;

namespace FensaFen.EntityModel {

  internal class QueryableTransformVisitor : FensaFen.Linq.TransformExpressionVisitor {

    public QueryableTransformVisitor() { }

    protected override Expression VisitCall(MethodCallExpression mce, Expression objectExpr, IEnumerable<Expression> argExpressions) {
      // 1) Replace EntityQueryExtensions methods with matching Queryable method
      var method = TranslateMethod(mce.Method);
      // When neither the method nor any visited child changed, the original node is returned as is
      // rather than rebuilt.
      if (mce.Method == method &&
        mce.Object == objectExpr &&
        mce.Arguments.SequenceEqual(argExpressions)) {
        return mce;
      }

      // A null target means a static call, which includes every translated Queryable method.
      if (objectExpr == null) {
        return Expression.Call(method, argExpressions.ToArray());
      } else {
        return Expression.Call(objectExpr, method, argExpressions.ToArray());
      } 
    }

    internal static MethodInfo TranslateMethod(
      MethodInfo method
    ) {
      var methodDeclaringType = method.DeclaringType;
      if (methodDeclaringType == typeof(EntityQueryExtensions)) {
        return FindMatchingQueryableMethod(method);
      }
 
      return method;
    }

    private static MethodInfo FindMatchingQueryableMethod(MethodInfo method) {
      // Parameter types are reduced for matching: a generic queryable type becomes IQueryable<>,
      // another generic such as Expression<Func<T,bool>> becomes Expression<>, and a non-generic
      // type such as int stays as it is.
      var pTypes = method.GetParameters().
        Select(p => TransformQueryableType(p.ParameterType)).ToArray();
      var queryableMethod = TypeFns.FindMethod(
        typeof(Queryable), method.Name,
        BindingFlags.Static | BindingFlags.Public, pTypes);

      // The open Queryable method is closed over the original call's type arguments, so an
      // extension Where over Customer becomes Queryable.Where<Customer>.
      var qMethod = queryableMethod.MakeGenericMethod(method.GetGenericArguments());
      return qMethod;
    }

    private static Type TransformQueryableType(Type t) {
      if (!t.IsGenericType) return t;
      if (t.IsGenericQueryableType()) {
        return typeof(IQueryable<>);
      } else {
        return t.GetGenericTypeDefinition();
      }
    }
  }
}
