using System;
using System.Linq.Expressions;
using System.Reflection;

namespace FensaFen.Core {
  internal static class MethodReflector {
    /// <summary>
    /// Returns the method called in a lambda expression with the following structure:
    /// Convert(declaringType.Method(), typeof(object));
    /// </summary>
    public static MethodInfo Get<TDeclaringType>(Expression<Operation> method) {
      return GetMethodInfo(method);
    }

    /// <summary>
    /// Returns the method called in a lambda expression with the following structure:
    /// Convert(new TDeclaringType().Method(), typeof(object));
    /// </summary>
    public static MethodInfo Get<TDeclaringType>(Expression<Operation<TDeclaringType>> method) {
      return GetMethodInfo(method);
    }

    /// <summary>
    /// Returns the method called in a lambda expression with the following structure:
    /// Convert(new TDeclaringType().Method(default(A0)), typeof(object));
    /// </summary>        
    public static MethodInfo Get<TDeclaringType, A0>(Expression<Operation<TDeclaringType, A0>> method) {
      return GetMethodInfo(method);
    }

    /// <summary>
    /// Returns the method called in a lambda expression with the following structure:
    /// Convert(new TDeclaringType().Method(default(A0), default(A1)), typeof(object));
    /// </summary>        
    public static MethodInfo Get<TDeclaringType, A0, A1>(Expression<Operation<TDeclaringType, A0, A1>> method) {
      return GetMethodInfo(method);
    }

    /// <summary>
    /// Accepts a body of the form Convert(call) or call. A Convert whose operand is not a method
    /// call produces a null methodExpr and fails when its Method is read.
    /// </summary>
    private static MethodInfo GetMethodInfo(Expression method) {
      var lambda = method as LambdaExpression;
      if (lambda == null) {
        throw new ArgumentNullException("method");
      }

      MethodCallExpression methodExpr = null;
      if (lambda.Body.NodeType == ExpressionType.Convert) {
        methodExpr = ((UnaryExpression)lambda.Body).Operand as MethodCallExpression;
      } else if (lambda.Body.NodeType == ExpressionType.Call) {
        methodExpr = lambda.Body as MethodCallExpression;
      } else {
        throw new ArgumentException("method");
      }

      return methodExpr.Method;
    }

    #region Delegate Definitions

    public delegate object Operation();

    public delegate object Operation<T>(T declaringType);

    public delegate object Operation<T, A0>(T declaringType, A0 arg0);

    public delegate object Operation<T, A0, A1>(T declaringType, A0 arg0, A1 arg1);
    #endregion
  }
}
