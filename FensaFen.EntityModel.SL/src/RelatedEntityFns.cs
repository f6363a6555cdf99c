/*
 * Collects the entities reachable from given entities along the navigation properties named in a
 * NavigationContext. For each matching property, it reduces the context by that property's name
 * and recurses on what it finds, so longer paths are followed one step per call. Results come in
 * property order, and each related entity is followed by its own related entities. An entity
 * reached by two paths appears twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  internal static class RelatedEntityFns {

    //internal Utility method to iterate through an entities navigations properties one level deep
    public static IEnumerable<object> GetRelatedEntities(object entity, NavigationContext context) {
      return GetRelatedEntities(entity.GetType(), new object[] { entity }, context);
    }

    public static IEnumerable<object> GetRelatedEntities(Type entityType, IEnumerable<object> entities, NavigationContext context) {
      // A null context or one with no paths ends the recursion with no results.
      if (context == null || !context.PropertyPaths.Any()) return Enumerable.Empty<object>();
      var meta = EntityMetadataStore.Instance.GetEntityMetadata(entityType);

      // Only navigation properties whose names appear in context.PropertyNames are followed; names
      // with no matching property are skipped.
      var navProps = meta.NavigationProperties.Where(np => context.PropertyNames.Contains(np.Name));
      var allRelatedEntities = Enumerable.Empty<object>();
      foreach (var navProp in navProps) {

        var nextContext = context.Reduce(navProp.Name);
        var relatedEntities = entities.SelectMany(e => GetRelatedEntities(e, navProp, nextContext));
        // ToList runs the walk for this property at once instead of leaving a deferred query
        // behind.
        allRelatedEntities = allRelatedEntities.Concat(relatedEntities.ToList());
      }
      return allRelatedEntities;
    }

    private static IEnumerable<object> GetRelatedEntities(object entity, NavigationEntityProperty navProp, NavigationContext nextContext) {
      var re = Enumerable.Empty<object>();
      if (navProp.IsScalar) {
        var related = navProp.GetFunc(entity);
        if (related != null) {
          re = re.Concat(new object[] { related });
          var re1 = GetRelatedEntities(related, nextContext);
          re = re.Concat(re1.ToList());
        }
      } else {
        // For a collection property, every element is returned first, then the elements are
        // grouped by runtime type so each subtype is walked with its own metadata; for example,
        // items A1, B1, A2 yield those three, then the related entities of A1 and A2, then those
        // of B1.
        re = ((IEnumerable)navProp.GetFunc(entity)).Cast<object>();
        if (re.Any()) {
          var q1 = re.GroupBy(re1 => re1.GetType())
            .SelectMany(grp => GetRelatedEntities(grp.Key, grp, nextContext));
          re = re.Concat(q1.ToList());
        }
      }
      return re;
    }

  }
}
