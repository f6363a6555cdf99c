using System;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// A strongly typed query that returns a single value.
  /// </summary>
  /// <typeparam name="T">The type of the value returned by the query</typeparam>
  internal class EntityScalarQuery<T> : EntityQuery<T>, IEntityScalarQuery<T>, IEntityQuery, FensaFen.Core.ICloneable {

    /// <summary>
    /// Scalar settings carry over only when the source is itself a scalar query.
    /// </summary>
    public EntityScalarQuery(EntityQuery<T> query) : base(query) {
      var scalarQuery = query as EntityScalarQuery<T>;
      if (scalarQuery != null) {
        ReturnNullEntity = scalarQuery.ReturnNullEntity;
      }
    }

    /// <summary>
    /// The ReturnNullEntity flag is copied only from a scalar query source; other sources leave it
    /// false.
    /// </summary>
    public EntityScalarQuery(Expression expression, IQueryable queryable) : base(expression, queryable) {
      var scalarQuery = queryable as EntityScalarQuery<T>;
      if (scalarQuery != null) {
        ReturnNullEntity = scalarQuery.ReturnNullEntity;
      }
    }

    public bool ReturnNullEntity { get; set; }

    public override object Clone() {
      return new EntityScalarQuery<T>(this);
    }
  }
}
