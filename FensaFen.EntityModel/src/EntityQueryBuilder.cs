using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Builds LINQ <see cref="EntityQuery"/>s that select entities by key values: the entities with
  /// given <see cref="EntityKey"/>s, or the entities related to given entities through a relation link.
  /// </summary>
  internal static class EntityQueryBuilder {

    /// <summary>
    /// A query for the entities with the given keys (all of the entity type of the first key).
    /// </summary>
    public static EntityQuery BuildQuery(IEnumerable<EntityKey> entityKeys) {
      var keys = entityKeys.ToList();
      if (keys.Count == 0) throw new ArgumentException("At least one EntityKey is required", "entityKeys");
      var entityType = keys[0].EntityType;
      var keyProperties = EntityMetadataStore.Instance.GetEntityMetadata(entityType).KeyProperties;
      var valueSets = keys.Select(k => k.Values.ToArray());
      return BuildQuery(entityType, keyProperties.ToArray(), valueSets);
    }

    /// <summary>
    /// A query for the entities that the given entities reach through a relation link: those whose
    /// properties on the link's target side equal the values of the source side.
    /// </summary>
    public static EntityQuery BuildQuery(IList<EntityAspect> wrappers, EntityRelationLink link) {
      var fromProperties = link.FromRole.Properties;
      var valueSets = wrappers
        .Select(w => w.GetValuesRaw(fromProperties))
        .Where(values => values.All(v => v != null));
      return BuildQuery(link.ToRole.EntityType, link.ToRole.Properties, valueSets);
    }

    private static EntityQuery BuildQuery(Type entityType, DataEntityProperty[] properties, IEnumerable<object[]> valueSets) {
      var rootQuery = EntityQuery.Create(entityType);
      var parameter = Expression.Parameter(entityType, "e");
      Expression predicate = null;
      foreach (var values in valueSets) {
        Expression match = null;
        for (int i = 0; i < properties.Length; i++) {
          var member = Expression.Property(parameter, properties[i].Name);
          var equal = Expression.Equal(member, Expression.Constant(ConvertValue(values[i], member.Type), member.Type));
          match = match == null ? equal : Expression.AndAlso(match, equal);
        }
        if (match == null) continue;
        predicate = predicate == null ? match : Expression.OrElse(predicate, match);
      }
      if (predicate == null) predicate = Expression.Constant(false);
      var lambda = Expression.Lambda(predicate, parameter);
      var whereExpr = Expression.Call(typeof(Queryable), "Where", new[] { entityType }, rootQuery.Expression, Expression.Quote(lambda));
      var queryType = typeof(EntityQuery<>).MakeGenericType(entityType);
      return (EntityQuery)Activator.CreateInstance(queryType, whereExpr, rootQuery);
    }

    private static object ConvertValue(object value, Type type) {
      if (value == null) return null;
      var targetType = Nullable.GetUnderlyingType(type) ?? type;
      if (targetType.IsInstanceOfType(value)) return value;
      if (targetType.IsEnum) return Enum.ToObject(targetType, value);
      return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
    }
  }
}
