/*
 * Builds the server-side form of a client query. The base copy constructor takes the source
 * query's expression, manager, include paths and settings, and then the expression is rewritten by
 * ServerQueryExpressionVisitor. Because IsServerQuery is set, the base cache methods store and
 * look up this instance directly rather than converting it again.
 */
using System;
using System.Linq.Expressions;
using FensaFen.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// This class is used to create a server queryable version of a <see cref="EntityQuery"/>
  /// </summary>
  internal class ServerEntityQuery : EntityQuery {

    public ServerEntityQuery(EntityQuery query)
      : base(query) {

      this.UnderlyingEntityQuery = query;
      this.IsServerQuery = true;

      var visitor = new ServerQueryExpressionVisitor();
      // Going through the Expression setter drops the cached wrapper, so equality and hashing use
      // the rewritten tree.
      this.Expression = visitor.Visit(this.Expression);

      if (visitor.UsesSkip) {
        if (query.QueryStrategy.FetchStrategy == FetchStrategy.DataSourceThenCache) {
          throw new Exception("The Skip method may not be used in conjunction with a FetchStrategy of DataSourceThenCache because of indeterminate results");
        }
        // With Skip, an Optimized fetch becomes DataSourceOnly, and any other strategy keeps the
        // copied value.
        if (query.QueryStrategy.FetchStrategy == FetchStrategy.Optimized) {
          this.QueryStrategy = query.QueryStrategy.With(FetchStrategy.DataSourceOnly);
        }
      }
      this.UsesSkipOrTake = visitor.UsesSkip || visitor.UsesTake;
    }

    public EntityQuery UnderlyingEntityQuery { get; private set; }

    public bool UsesSkipOrTake { get; private set; }

    /// <summary>
    /// Reports the original query's element type.
    /// </summary>
    public override Type ElementType {
      get { return this.UnderlyingEntityQuery.ElementType; }  
    }


    internal override object ExecuteCacheQuery() {
      throw new NotImplementedException();
    }

    internal override EntityQuery GetServerQuery() {
      throw new NotImplementedException();
    }

    public override object Clone() {
      throw new NotImplementedException();
    }
  }
}
