/*
 * Collects the entity types a query refers to. GetReferencedEntityTypes seeds the set with the
 * query's QueryableType, then walks its expression tree, adding types from constant nested queries
 * or proxies and from member accesses. A type is added only when EntityMetadata reports it as an
 * entity type, and the HashSet drops duplicates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.Linq;

namespace FensaFen.EntityModel
{
  internal class EntityQueryTypeVisitor : LocalizingExpressionVisitor {

    public static IEnumerable<Type> GetReferencedEntityTypes(IQueryable query) {

      var iEntityQuery = query as IEntityQuery;
      if (iEntityQuery == null) throw new ArgumentException("Only queries that implement IEntityQuery are supported");

      // A new visitor per call keeps each call's result set separate.
      var expressionTypeVisitor = new EntityQueryTypeVisitor();
      expressionTypeVisitor.AddIfEntityType(iEntityQuery.QueryableType);
      expressionTypeVisitor.Visit(query.Expression);
      return expressionTypeVisitor._entityTypes;
    }

    private HashSet<Type> _entityTypes = new HashSet<Type>();

    private EntityQueryTypeVisitor() { }

    protected override Expression VisitConstant(ConstantExpression ce) {
      var iEntityQuery = ce.Value as IEntityQuery;
      if (iEntityQuery != null) {
        AddIfEntityType(iEntityQuery.QueryableType);
      }

      var entityQueryProxy = ce.Value as EntityQueryProxy;
      if (entityQueryProxy != null) {
        AddIfEntityType(entityQueryProxy.EntityType);
      }

      return base.VisitConstant(ce);
    }

    protected override Expression VisitMemberAccess(MemberExpression me, Expression expr) {
      // For a member whose type implements IEnumerable, the element type from
      // TypeFns.GetElementType is tested instead of the collection type.
      if (typeof(IEnumerable).IsAssignableFrom(me.Type)) {
        var elementType = TypeFns.GetElementType(me.Type);
        AddIfEntityType(elementType);
      }
      else {
        AddIfEntityType(me.Type);
      }
      return base.VisitMemberAccess(me, expr);
    }

    public void AddIfEntityType(Type type) {
      if (EntityMetadata.IsEntityType(type)) {
        _entityTypes.Add(type);
      }
    }
  }
}
