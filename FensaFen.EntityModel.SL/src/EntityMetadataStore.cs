using System;
using System.Collections.Generic;
using FensaFen.Core;
using System.Linq;
using System.Reflection;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Manages the metadata for Entity Model entities.
  /// There is normally no reason for clients to use this class; it is an FensaFen internal implementation.
  /// </summary>
  public class EntityMetadataStore {

    #region Constructor

    /// <summary>
    /// There is a single shared instance, held in __instance and replaced only by the test reset.
    /// </summary>
    private EntityMetadataStore() {
      _entityAndComplexTypes = new LazyRecomposable<HashSet<Type>>(
        () => KnownTypeHelper.GetEntityAndComplexTypes().ToHashSet());

      // At design time, types are tested by inspecting them directly. This lambda never reads
      // _entityAndComplexTypes.Value, so the known-type set is never built.
      if (FensaFenConfig.DesignTimeExecution) {
        _isEntityType = t => (EntityMetadata.IsEntityType(t) || typeof(ComplexObject).IsAssignableFrom(t));
      } else {
        _isEntityType = t => _entityAndComplexTypes.Value.Contains(t);
      }
    }

    #endregion

    #region Fields

    private object _lock = new object();
    private IDictionary<Type, EntityMetadata> _typeMap = new Dictionary<Type, EntityMetadata>();
    private IDictionary<Type, Type[]> _selfAndSubclassTypeMap = new Dictionary<Type, Type[]>();
    private readonly LazyRecomposable<HashSet<Type>> _entityAndComplexTypes;

    private readonly Func<Type, bool> _isEntityType;

    #endregion

    #region Public (?) statics

    private static EntityMetadataStore __instance = new EntityMetadataStore();
    public static EntityMetadataStore Instance
    {
      get { return __instance; }
    }

    #endregion

    #region public (?) methods

    public IEnumerable<Type> GetEntityTypes()
    {
      return _entityAndComplexTypes.Value;
    }

    /// <summary>
    /// Determine if this is an entity type or a complex type.
    /// </summary>
    /// <param name="entityType">Type to be examined.</param>
    /// <returns>Returns true if this type is a entity type or a complex type.</returns>
    public bool IsEntityType(Type entityType)
    {
      return _isEntityType(entityType);
    }

    /// <summary>
    /// Obtains the EntityMetadata for the <paramref name="entityType"/>. 
    /// </summary>
    /// <param name="entityType">EntityType for which we need metadata.</param>
    public EntityMetadata GetEntityMetadata(Type entityType) {
      // Lookup and insert happen under one lock, so concurrent callers get the same metadata
      // object for a type. Types that are not entity types return null and are not cached, so they
      // are checked again on every call.
      lock (_lock) {
        EntityMetadata metadata;
        if (!_typeMap.TryGetValue(entityType, out metadata)) {

          if (!IsEntityType(entityType)) return null;

          // Add EntityMetadata to _typeMap
          metadata = EntityMetadata.Create(entityType);
          _typeMap[entityType] = metadata;
        }
        return metadata;
      }
    }

    /// <summary>
    /// Obtains an array of entityTypes that are the same type or subclasses of <paramref name="entityType"/>. 
    /// </summary>
    /// <param name="entityType">EntityType to match.</param>
    public Type[] GetSelfAndSubtypes(Type entityType) {
      // This looks at just the current assembly for performance reasons.  May want to flow an assembly in at some point
      // to get this to work better.
      lock (_selfAndSubclassTypeMap) {
        Type[] subtypes;
        // This cache uses its own lock, separate from _lock. A result is computed once per type
        // and then reused.
        if (!_selfAndSubclassTypeMap.TryGetValue(entityType, out subtypes)) {
          subtypes = entityType.GetTypesImplementing(entityType.Assembly);
          _selfAndSubclassTypeMap[entityType] = subtypes;
        }
        return subtypes;
      }
    }
    #endregion

    #region Test support
    /// <summary>
    /// Replaces the singleton, which discards all cached metadata, and also resets the
    /// EntityManager statics. Code that kept a reference to the old Instance still uses the old
    /// store.
    /// </summary>
    public static void XXX_ClearStaticsForTesting()
    {
      __instance = new EntityMetadataStore();
      EntityManager.XXX_ClearStaticsForTesting();
    }
    #endregion
  }
}
