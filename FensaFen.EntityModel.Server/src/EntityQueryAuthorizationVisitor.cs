/*
 * Walks a LINQ expression tree and checks the entity types it meets, from query constants and from
 * member accesses, against a predicate supplied by the caller. Types the metadata store does not
 * treat as entities are skipped. The first entity type the predicate rejects stops the walk with
 * an EntityServerException.
 */
using FensaFen.Core;
using System;
using System.Linq.Expressions;
using System.Collections;
using System.Collections.Generic;
using FensaFen.Linq;

namespace FensaFen.EntityModel.Server {
  class EntityQueryAuthorizationVisitor : FensaFen.Linq.ExpressionVisitor {
    /// <summary>
    /// Returns true when the given entity type may be queried by the current user.
    /// </summary>
    Func<Type, bool> _authorizeQueryForTypeFunc;

    public EntityQueryAuthorizationVisitor(Func<Type, bool> authorizeQueryForTypeFunc) {
      _authorizeQueryForTypeFunc = authorizeQueryForTypeFunc;
    }

    protected override Expression VisitConstant(ConstantExpression ce) {
      var eqp = ce.Value as EntityQueryProxy;
      if (eqp != null) {
        AuthorizeQuery(eqp.EntityType);
      }

      // This is a client initiated query check the queryable type to ensure it matches what is expected.
      var cq = ce.Value as EntityQuery;
      // Runs independently of the proxy check above, so a value of both kinds is checked twice.
      if (cq != null) {
        AuthorizeQuery(cq.QueryableType);
      }
      return base.VisitConstant(ce);
    }

    protected override Expression VisitMemberAccess(MemberExpression me, Expression expr) {
      // For collection-typed members, the element type from TypeFns.GetElementType is authorized
      // instead of the collection type itself.
      if (typeof(IEnumerable).IsAssignableFrom(me.Type)) {
        var innerType = TypeFns.GetElementType(me.Type);
        AuthorizeQuery(innerType);
      } else {
        AuthorizeQuery(me.Type);
      }

      return base.VisitMemberAccess(me, expr);
    }

    public void AuthorizeQuery(Type t) {
      // if not an entity type then nothing to check - its just some value.
      if (!EntityMetadataStore.Instance.IsEntityType(t)) return;
      // A rejection throws rather than returning, so the rest of the expression is never visited.
      if (!_authorizeQueryForTypeFunc(t)) {
        var error = string.Format("Type: '{0}' has not been authorized as a queryable type for this user.", t);
        throw new EntityServerException(error, null, PersistenceOperation.Query, PersistenceFailure.Data);
      }
    }
  }
}
