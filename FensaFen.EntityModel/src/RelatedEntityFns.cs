/*
 * Collects every entity reachable from a starting entity by following the navigation properties
 * named in a NavigationContext. The public overloads pick the matching navigation properties from
 * the entity metadata and reduce the context by each property name. The private overload then
 * reads the property and recurses from the related entities. Recursion ends once the context has
 * no property paths left.
 */
namespace FensaFen.EntityModel {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using FensaFen.Core;

    internal static class RelatedEntityFns {
        public static IEnumerable<Object> GetRelatedEntities(Object entity, NavigationContext context) {
            return GetRelatedEntities(entity.GetType(), new object[] { entity }, context);
        }

        public static IEnumerable<object> GetRelatedEntities(Type entityType, IEnumerable<object> entities, NavigationContext context) {

            // A null or empty context returns nothing, and this is what stops the recursion.
            if (context == null || !context.PropertyPaths.Any()) {
                return Enumerable.Empty<object>();
            }
            var metadata = EntityMetadataStore.Instance.GetEntityMetadata(entityType);
            // Only navigation properties whose names appear in the context are followed; any other
            // names are ignored.
            var navProps = metadata.NavigationProperties.Where(np => context.PropertyNames.Contains(np.Name));
            IEnumerable<Object> results = Enumerable.Empty<Object>();
            foreach (var navProp in navProps) {

                var nextContext = context.Reduce(navProp.Name);
                var related = from e in entities from r in GetRelatedEntities(e, navProp, nextContext) select r;

                // ToList forces each branch to run now rather than being deferred.
                results = results.Concat(related.ToList());
            }
            return results;
        }

        private static IEnumerable<Object> GetRelatedEntities(Object entity, NavigationEntityProperty navProp, NavigationContext nextContext) {
            var results = Enumerable.Empty<Object>();
            if (navProp.IsScalar) {
                var relatedEntity = navProp.GetFunc.Invoke(entity);
                if (relatedEntity != null) {
                    results = results.Concat(relatedEntity);
                    var related = GetRelatedEntities(relatedEntity, nextContext);
                    results = results.Concat(related.ToList());
                }
            } else {
                results = ((IEnumerable)navProp.GetFunc.Invoke(entity)).Cast<Object>();
                if (results.Any()) {
                    // Grouping by runtime type lets each group use its own type's metadata, for
                    // example when a collection mixes subclasses.
                    var grouped = results.GroupBy(re => re.GetType());
                    var childResults = from grp in grouped from r in GetRelatedEntities(grp.Key, grp, nextContext) select r;
                    results = results.Concat(childResults.ToList());
                }
            }
            return results;
        }
    }
}
