/*
 * Collects the entity types a query touches by walking its expression tree. Searching starts from
 * the query's own type, then adds nested queries found in constants and the types reached through
 * member access. For a collection member it adds the element type instead. Only types that
 * EntityMetadata reports as entities are kept, and the HashSet removes duplicates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.Linq;

namespace FensaFen.EntityModel {
  /// <summary>
  /// ExpressionVisitor that looks for all reference entity types in a query
  /// </summary>
  internal class EntityQueryTypeVisitor : LocalizingExpressionVisitor {
    private HashSet<Type> _entityTypes = new HashSet<Type>();

    private EntityQueryTypeVisitor() {
    }
    
    public static ISet<Type> GetReferencedEntityTypes(IEntityQuery query) {
      var visitor = new EntityQueryTypeVisitor();
      visitor.AddIfEntityType(query.QueryableType);
      var iq = query as IQueryable;
      if (iq != null) {
        visitor.Visit(iq.Expression);
      } else {
        // Without an expression tree there is nothing to walk, so only the queryable and element
        // types are checked.
        visitor.AddIfEntityType(query.ElementType);
      }
      return visitor._entityTypes;
    }

    protected override Expression VisitConstant(ConstantExpression ce) {
      var eq = ce.Value as IEntityQuery;
      if (eq != null) {
        AddIfEntityType(eq.QueryableType);
      }
      var proxy = ce.Value as EntityQueryProxy;
      if (proxy != null) {
        AddIfEntityType(proxy.EntityType);
      }
      return base.VisitConstant(ce);
    }

    protected override Expression VisitMemberAccess(MemberExpression me, Expression expr) {
      // For example, a member typed as a collection of Order adds Order, not the collection type,
      // using the element type that TypeFns.GetElementType reports.
      if (typeof(IEnumerable).IsAssignableFrom(me.Type)) {
        var propType = TypeFns.GetElementType(me.Type);
        AddIfEntityType(propType);
      } else {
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
