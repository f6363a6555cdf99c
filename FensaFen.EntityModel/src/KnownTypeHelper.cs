using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Security.Principal;

using FensaFen.Core;
using FensaFen.Core.Composition;



namespace FensaFen.EntityModel {
  /// <summary>
  /// A helper class that provides information about known EntityManager types. 
  /// </summary>
  public class KnownTypeHelper {

    /// <summary>
    /// The known-type list is built once on first use and shared by every caller of
    /// GetServiceKnownTypes; the lazy wrapper is recomposable, so it may be rebuilt when plug-in
    /// composition changes.
    /// </summary>
    private static LazyRecomposable<IEnumerable<Type>> _allKnownTypes = new LazyRecomposable<IEnumerable<Type>>(() => {
      return GetServiceKnownTypesCore();
    });

    private static IEnumerable<Type> GetAllTypes() {
      return FensaFenConfig.GetAllTypes();
    }
    
    ///<summary>
    /// Gets all entity and complex types that are known to the domain model. <see cref="EntityMetadataStore"/> for details 
    /// about domain model. 
    ///</summary>
    public static List<Type> GetEntityAndComplexTypes() {

      var types = GetAllTypes();
      var result = new List<Type>();
      foreach (var t in types) {
        if (EntityMetadata.IsEntityType(t) || typeof(IComplexObject).IsAssignableFrom(t)) result.Add(t);
      }
      return result;
    }

    /// <summary>
    /// Gets all of the types that are related to request for entities from an EntityManager.
    /// </summary>
    /// <returns>
    /// An enumerable sequence of types.
    /// </returns>
    public static IEnumerable<Type> GetKnownEntityRelatedTypes() {
      var entityTypes = EntityMetadataStore.Instance.GetEntityTypes();
      // For every entity type the list also needs the query proxy, List and RelatedEntityList
      // closed over it; three entity types add nine generic types here plus PocoEntityAspect.
      var eqTypes = entityTypes.Select(t => typeof(EntityQueryProxy<>).MakeGenericType(t));
      var entityListTypes = entityTypes.Select(t => typeof(List<>).MakeGenericType(t));
      var relatedEntityListTypes = entityTypes.Select(t => typeof(RelatedEntityList<>).MakeGenericType(t));
      return entityTypes
        .Concat(eqTypes)
        .Concat(entityListTypes)
        .Concat(relatedEntityListTypes)
        .Concat(new[] { typeof(PocoEntityAspect) });
    }


    /// <summary>
    /// Gets all of the user defined types in the app domain that are 
    /// relevant to the EntityManager.  This includes non-entities marked as KnownTypes, 
    /// as well as items like EntityCacheState and any IIdGenerators.
    /// </summary>
    public static IEnumerable<Type> GetKnownNonEntityUserDefinedTypes() {
      var types = GetAllTypes();

      // Materialized so the marked-type probe and its trace output run once, not once for each of
      // the two projections built from it.
      var marked = GetMarkedKnownTypes(types).ToList();
      var eqTypes = marked.Select(t => typeof(EntityQueryProxy<>).MakeGenericType(t));
      var entityListTypes = marked.Select(t => typeof(List<>).MakeGenericType(t));
      // EntityCacheState is always appended, even when no IIdGenerator implementation is found.
      var idGenTypes =   types.Where(t => typeof (IIdGenerator).IsAssignableFrom(t)).Concat(new[] {typeof (EntityCacheState)});

      var loginCredentialTypes = types.Where(t =>
        typeof(ILoginCredential).IsAssignableFrom(t) || 
        typeof(IPrincipal).IsAssignableFrom(t) || 
        typeof(IIdentity).IsAssignableFrom(t)).ToList();

      var result = marked
        .Concat(eqTypes)
        .Concat(entityListTypes)
        .Concat(idGenTypes)
        .Concat(loginCredentialTypes);
        
      return result;
    }

    private static IEnumerable<Type> GetMarkedKnownTypes(IEnumerable<Type> types) {

      // A type counts as known when it implements IKnownType or carries the DiscoverableType
      // attribute in KnownType mode.
      var knownTypes = types.Where(t =>  typeof(IKnownType).IsAssignableFrom(t) || DiscoverableTypeAttribute.HasMode(t, DiscoverableTypeMode.KnownType));
      knownTypes.ForEach(t => TraceFns.WriteLine("Probed for known types and found " + t.FullName));

      return knownTypes;
    }

    private static IEnumerable<Type> GetUserSuppliedKnownTypes() {
      // Plug-in providers are resolved through the composition host each time this list is built.
      var providers = CompositionHost.Instance.GetExportedInstances<IKnownTypeProvider>();

      return providers.SelectMany(p => p.AddKnownTypes());
    }

    ///<summary>
    /// Gets all of the types that are known to the service for the purpose of serialization.
    /// The list is built once and then reused.
    ///</summary>
    ///<param name="provider">The member the known types are requested for; not used.</param>
    public static IEnumerable<Type> GetServiceKnownTypes(ICustomAttributeProvider provider) {

      return _allKnownTypes.Value;
    }

    private static IEnumerable<Type> GetServiceKnownTypesCore() {

      var knownTypes = new List<Type>();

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
      


      knownTypes.Add(typeof(NDCSTypeWrapper));

      // The web assembly is optional; when it cannot be loaded, its ILoginCredential types are
      // simply left out.
      var webAssembly = ReflectionFns.GetAssembly(InternalFns.GetFensaFenAssemblyName("FensaFen.EntityModel.Web"));
      if (webAssembly != null) {
        knownTypes.AddRange(ReflectionFns.GetTypesImplementing(typeof(ILoginCredential), webAssembly));
      }

      knownTypes.Add(typeof(TypeWrapper));

      knownTypes.AddRange(GetKnownEntityRelatedTypes());

      knownTypes.AddRange(GetKnownNonEntityUserDefinedTypes());
      knownTypes.AddRange(GetUserSuppliedKnownTypes());

      // Add list forms of all elemental types and of their nullable counterparts.

      var numericTypes = TypeFns.NumericTypes.Concat(typeof(char));
      var basicTypes = numericTypes.Concat(typeof(bool)).Concat(typeof(Guid)).Concat(typeof(DateTime)).Concat(typeof(DateTimeOffset)).Concat(typeof(TimeSpan));
      var nullableTypes = basicTypes.Select(t => TypeFns.GetNullableType(t));
      var extraPocoTypes = new List<Type>();

      // Each basic type and its nullable form gets a List form, so N basic types give 2N list
      // types.
      var basicTypeList = basicTypes.Concat(nullableTypes).ToList();
      basicTypeList.ForEach(t => {
        var enumerableType = typeof(List<>).MakeGenericType(t);
        extraPocoTypes.Add(enumerableType);
      });

      knownTypes.AddRange(extraPocoTypes);

      knownTypes.Add(typeof(List<string>));
     
      
      // Interfaces cannot be instantiated by the serializer, so they are dropped; duplicates added
      // above are kept.
      var finalKnownTypes = knownTypes.Where(t => !t.IsInterface);

      return finalKnownTypes;
    }

    

    
  }
}
