/*
 * Pairs a LINQ expression with cache query options so it can act as a lookup key and be turned
 * into a function over an EntityManager. Equality and hashing combine the options with structural
 * comparison of the expression. The first GetCompiledFunc call compiles and stores the delegate,
 * and later calls return the stored one.
 */
using System;
using System.Linq.Expressions;
using FensaFen.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  internal class ExpressionWrapper {
    #region parameterExpression
    /// <summary>
    /// Shared by every instance; the visitor and the lambda must receive this same parameter object
    /// so the rewritten body binds to the lambda's argument.
    /// </summary>
    private static ParameterExpression __parameterExpression = Expression.Parameter(typeof(EntityManager));
    #endregion

    private Object _compiledFunc;
    /// <summary>
    /// -1 means not yet computed; a real hash of -1 is simply recomputed on each call.
    /// </summary>
    private Int32 _hash = -1;

    public ExpressionWrapper(Expression e, CacheQueryOptions cacheQueryOptions) {
      this.Expression = e;
      this.CacheQueryOptions = cacheQueryOptions;
    }

    public Expression Expression { get; private set; }
    public CacheQueryOptions CacheQueryOptions { get; private set; }
    public Boolean IsCompiled {
      get { return (this._compiledFunc != null); }
    }

    public Func<EntityManager, U> GetCompiledFunc<U>() {
      if (this._compiledFunc != null) {
        return (Func<EntityManager, U>)this._compiledFunc;
      }

      var visitor = new CacheQueryExpressionVisitor(this.CacheQueryOptions, __parameterExpression);
      var revisedExpr = visitor.Visit(this.Expression);
      var lambda = Expression.Lambda<Func<EntityManager, U>>(revisedExpr, __parameterExpression);
      var fn = lambda.Compile();
      this._compiledFunc = fn;
      return fn;
    }

    public override Boolean Equals(Object obj) {
      if (obj == this) return true;
      var other = obj as ExpressionWrapper;
      if (other == null) return false;
      // Expressions are compared structurally, not by reference, so separately built identical
      // queries are equal.
      return (this.CacheQueryOptions.Equals(other.CacheQueryOptions) &&
        CacheQueryExpressionComparer.AreEqual(this.Expression, other.Expression));
    }

    public override Int32 GetHashCode() {
      if (this._hash == -1) {
        this._hash = (this.CacheQueryOptions.GetHashCode() ^ CacheQueryHashCodeCalculator.CalculateHashCode(this.Expression));
      }
      return this._hash;
    }
  }
}
