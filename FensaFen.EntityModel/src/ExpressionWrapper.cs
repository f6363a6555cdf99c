/*
 * Pairs a LINQ expression with cache query options so it can serve as a lookup key and be compiled
 * into a delegate run against an EntityManager. GetCompiledFunc rewrites the expression with
 * CacheQueryExpressionVisitor, compiles it once and caches the result. Equality and hashing
 * combine the options with a structural comparison of the expression.
 */
using System;
using System.Linq.Expressions;
using System.ServiceModel;
using FensaFen.Core;
using System.Transactions;

namespace FensaFen.EntityModel {
  internal class ExpressionWrapper {
    /// <summary>
    /// One parameter is shared by the visitor and the lambda so the rewritten body refers to the
    /// same parameter the lambda declares.
    /// </summary>
    static ParameterExpression __parameterExpression = Expression.Parameter(typeof(EntityManager));

    private object _compiledFunc;
    /// <summary>
    /// -1 marks the hash as not yet computed; a real hash of -1 is simply recomputed each call.
    /// </summary>
    private int _hash = -1;

    public ExpressionWrapper(Expression e, CacheQueryOptions cacheQueryOptions) {
      Expression = e;
      this.CacheQueryOptions = cacheQueryOptions;
    }

    public Expression Expression { get; private set; }

    public CacheQueryOptions CacheQueryOptions { get; private set; }
    
    public bool IsCompiled { get { return _compiledFunc != null; } }
    
    public Func<EntityManager, U> GetCompiledFunc<U>() {
      // The cached delegate is cast to the requested U, so a later call with a different U than
      // the first throws InvalidCastException.
      if (_compiledFunc != null) return (Func<EntityManager,U>) _compiledFunc;
      var visitor = new CacheQueryExpressionVisitor(this.CacheQueryOptions, __parameterExpression );
      var expr = visitor.Visit(Expression);
      var newExpr = Expression.Lambda<Func<EntityManager, U>>(expr, __parameterExpression);
      var result = newExpr.Compile();
      _compiledFunc = result;
      return result;
    }

    #region Equality members

    public override bool Equals(object obj) {
      if (obj == this) return true;
      var other = obj as ExpressionWrapper;
      if (other == null) return false;
      return this.CacheQueryOptions.Equals(other.CacheQueryOptions)
        && CacheQueryExpressionComparer.AreEqual(Expression, other.Expression);
    }

    public override int GetHashCode() {
      if (_hash == -1) {
        _hash = CacheQueryOptions.GetHashCode() ^ CacheQueryHashCodeCalculator.CalculateHashCode(Expression);
      }
      return _hash;
    }

    #endregion

  }

}
