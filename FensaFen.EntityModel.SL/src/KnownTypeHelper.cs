/*
 * Builds the list of types returned as service known types, computing it once and serving it from
 * cache afterwards. The list combines fixed framework types with each entity type and its
 * EntityQueryProxy, List and RelatedEntityList forms. It also adds user types that are marked
 * known or implement id-generation, key-resolver or login/principal interfaces. Types from
 * exported IKnownTypeProvider parts and List forms of numeric, string, Guid and DateTime types are
 * added, and interfaces are filtered out last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Runtime;
using System.Security.Principal;

using FensaFen.Core;
using FensaFen.Core.ComponentModel;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  public class KnownTypeHelper {

    #region Main known types method - GetServiceKnownTypes

    /// <summary>
    /// The list is built on the first read of Value, not when the class loads.
    /// </summary>
    private static LazyRecomposable<IEnumerable<Type>> _allKnownTypes = new LazyRecomposable<IEnumerable<Type>>(() => {
      return GetServiceKnownTypesCore();
    });

    private static IEnumerable<Type> GetAllTypes() {
      return FensaFenConfig.GetAllTypes();
    }

    public static List<Type> GetEntityAndComplexTypes() {
      var ts = from t in GetAllTypes()
               where (EntityMetadata.IsEntityType(t)  || typeof(ComplexObject).IsAssignableFrom(t))
               select t;
      return ts.ToList();

    }

    public static IEnumerable<Type> GetKnownEntityRelatedTypes() {
      var entityTypes = EntityMetadataStore.Instance.GetEntityTypes();

      // For an entity type Order this yields Order, EntityQueryProxy<Order>, List<Order> and
      // RelatedEntityList<Order>, with a single PocoEntityWrapper appended at the end.
      var eqts = entityTypes.Select(t => typeof(EntityQueryProxy<>).MakeGenericType(t));
      var lstts = entityTypes.Select(t => typeof(List<>).MakeGenericType(t));
      var relTypes = entityTypes.Select(t => typeof(RelatedEntityList<>).MakeGenericType(t));

      return entityTypes.Concat(eqts).Concat(lstts).Concat(relTypes).Concat(new Type[] { typeof(PocoEntityWrapper) });
    }

    public static IEnumerable<Type> GetKnownNonEntityUserDefinedTypes() {
      var types = GetAllTypes();

      var markedTypes = GetMarkedKnownTypes(types);
      var queryProxies = markedTypes.Select(t => typeof(EntityQueryProxy<>).MakeGenericType(t));
      var lists = markedTypes.Select(t => typeof(List<>).MakeGenericType(t));
      // EntityCacheState is appended to this group regardless of what the probe finds.
      var idGenRelatedtypes = types.Where(t => typeof(IDataSourceKeyResolver).IsAssignableFrom(t) || typeof(IIdGenerator).IsAssignableFrom(t)).Concat(new Type[] { typeof(EntityCacheState) });
      var principalRelatedTypes = types.Where(t => typeof(ILoginCredential).IsAssignableFrom(t) || typeof(IPrincipal).IsAssignableFrom(t) || typeof(IIdentity).IsAssignableFrom(t));

      return markedTypes.Concat(queryProxies).Concat(lists).Concat(idGenRelatedtypes).Concat(principalRelatedTypes);

    }

    private static IEnumerable<Type> GetMarkedKnownTypes(IEnumerable<Type> types) {

      // The query is deferred. The trace loop runs it once, and each later enumeration probes the
      // types again; GetKnownNonEntityUserDefinedTypes enumerates it three times.
      var query = from t in types
                  where typeof(IKnownType).IsAssignableFrom(t) || DiscoverableTypeAttribute.HasMode(t, DiscoverableTypeMode.KnownType)
                  select t;

      query.ForEach(t => TraceFns.WriteLine(string.Format("Probed for known types and found {0}", t.FullName)));
      return query;
    }

    private static IEnumerable<Type> GetUserSuppliedKnownTypes() {
      // Gathers every exported IKnownTypeProvider and flattens what each one returns from
      // AddKnownTypes.
      var typeProviders = CompositionHost.Instance.GetExportedInstances<IKnownTypeProvider>(false, CreationPolicy.Any, null);
      var userSuppliedKnownTypes = typeProviders.SelectMany(p => p.AddKnownTypes());
      return userSuppliedKnownTypes;
    }

    /// <summary>
    /// The provider argument is ignored, and every call returns the same cached sequence. The
    /// signature fits the static-method form that ServiceKnownTypeAttribute can name.
    /// </summary>
    public static IEnumerable<Type> GetServiceKnownTypes(ICustomAttributeProvider provider) {
      return _allKnownTypes.Value;
    }
    
    private static IEnumerable<Type> GetServiceKnownTypesCore() {

      List<Type> knownTypes = new List<Type>();
      knownTypes.Add(typeof(LoginCredential));

      knownTypes.Add(typeof(EntityQuerySurrogate));
      knownTypes.Add(typeof(StoredProcQuerySurrogate));
      knownTypes.Add(typeof(PassthruEsqlQuerySurrogate));
      knownTypes.Add(typeof(StoreGeneratedIdGenerator));
      knownTypes.Add(typeof(NullIdGenerator));
      knownTypes.Add(typeof(FakeIdGenerator));
      knownTypes.Add(typeof(EntityKey));
      knownTypes.Add(typeof(MergeStrategy));
      knownTypes.Add(typeof(DateTimeOffset));
      knownTypes.Add(typeof(StringComparison));
      knownTypes.Add(typeof(FormsAuthenticationLoginCredential));

      knownTypes.Add(typeof(FensaFen.Core.TypeWrapperSL));

      // These are explicitly added to the known types
      // because sometimes the user will return their entities typed as one of these
      // collection types - then the surrounding SOAP wrapper won't include the right types
      // in its serialization graph - so we include them ourselves here to get around this problem

      knownTypes.AddRange(KnownTypeHelper.GetKnownEntityRelatedTypes());

      knownTypes.AddRange(KnownTypeHelper.GetKnownNonEntityUserDefinedTypes());

      knownTypes.AddRange(GetUserSuppliedKnownTypes());

      // Adds one List<T> per entry in TypeFns.NumericTypes, for example List<Int32>.
      TypeFns.NumericTypes.ForEach(t => knownTypes.Add(typeof(List<>).MakeGenericType(t)));

      knownTypes.Add(typeof(List<string>));
      knownTypes.Add(typeof(List<Guid>));
      knownTypes.Add(typeof(List<DateTime>));
      // Drops interfaces, such as IIdGenerator itself if the assignability tests above picked it
      // up.
      return knownTypes.Where(t => !t.IsInterface);
    }


#endregion

  }
}
