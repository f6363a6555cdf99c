using System;
using System.Linq;

namespace FensaFen.EntityModel {

  /// <summary>
  /// A query whose result type is known: an <see cref="EntityQuery"/> built from a LINQ expression.
  /// </summary>
  public interface ITypedEntityQuery : IEntityQuery {
  }

  /// <summary>
  /// A query that is not built from a LINQ expression (stored procedure, ESQL, relation and key queries).
  /// </summary>
  public interface IUntypedEntityQuery : IEntityQuery {
  }

  /// <summary>
  /// A strongly typed, LINQ composable query.
  /// </summary>
  /// <typeparam name="T">The type of element returned.</typeparam>
  public interface IEntityQuery<T> : ITypedEntityQuery, IOrderedQueryable<T> {

    /// <summary>
    /// The type of the elements returned by the query.
    /// </summary>
    new Type ElementType { get; }
  }

  /// <summary>
  /// A strongly typed query that returns a single (scalar) result.
  /// </summary>
  /// <typeparam name="T">The type of element returned.</typeparam>
  public interface IEntityScalarQuery<T> : IEntityScalarQuery, IEntityQuery<T> {
  }
}
