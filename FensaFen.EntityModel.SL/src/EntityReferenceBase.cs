/*
 * Keeps, for one owner entity wrapper and one relation link, the navigation reference to the
 * related entity or entities; a scalar or list subclass is chosen by the target role's
 * multiplicity. Create looks up a prototype for the link in a static map under a lock, builds it
 * on first use, and clones it for the given owner, so each link's generic type is constructed by
 * reflection only once. Subclasses supply storage and loading. This base supplies the shared
 * steps: attaching detached entities to a manager, updating the inverse side, recording the loaded
 * flag on the owner, and choosing a fetch strategy.
 */
namespace FensaFen.EntityModel {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.Serialization;
  using FensaFen.Core;
  using FensaFen.Validation;

  [DataContract]
  public abstract class EntityReferenceBase : IEntityReference {

    /// <summary>
    /// The prototype is built with null in the owner position, so it only serves as a template;
    /// Clone returns the working reference bound to fromWrapper.
    /// </summary>
    public static EntityReferenceBase Create(EntityWrapper fromWrapper, EntityRelationLink relationLink) {
      var proto = EntityReferenceBase.GetPrototype(relationLink);
      var newEntityRef = proto.Clone(fromWrapper);
      return newEntityRef;
    }
    /// <summary>
    /// Guards __prototypeMap, which is static and shared by every thread, because Dictionary does
    /// not support concurrent writes.
    /// </summary>
    private static object __lock = new object();
    /// <summary>
    /// Keyed by link, so lookups depend on EntityRelationLink's Equals and GetHashCode.
    /// </summary>
    private static Dictionary<EntityRelationLink, EntityReferenceBase> __prototypeMap = new Dictionary<EntityRelationLink, EntityReferenceBase>();

    protected EntityReferenceBase(EntityWrapper fromWrapper, EntityRelationLink link) {
      FromWrapper = fromWrapper;
      Link = link;
    }

    public abstract void AddEntity(object entity, bool updateInverse);

    public abstract void RemoveEntity(object entity, bool updateInverse);

    public abstract IEnumerable GetEntities(EntityReferenceStrategy strategy);

    protected abstract EntityReferenceBase Clone(EntityWrapper fromEntity);

    public EntityRelationLink Link { get; private set; }

    public object FromEntity {
      get { return FromWrapper.Entity; }
      private set { FromWrapper = EntityWrapper.Wrap(value); }
    }

    public string PropertyName {
      get {
        NavigationEntityProperty navProp = Link.ToNavigationEntityProperty;
        if (navProp != null) {
          return navProp.Name;
        } else {
          return "";
        }
      }
    }

    public bool IsScalar {
      get { return Link.IsScalar; }
    }

    internal protected EntityWrapper FromWrapper { get; private set; }

    public EntityReferenceStrategy Strategy {
      get { return Link.ToRole.ReferenceStrategy; }
    }

    /// <summary>
    /// Reaches through the owner's entity manager, so it needs the owner to have a manager.
    /// </summary>
    internal PendingEntityMap PendingEntityMap {
      get {
        return FromWrapper.EntityManager.PendingEntityMap;
      }
    }

    internal abstract bool IsEmpty { get; }

    internal abstract IList Values { get; }

    internal abstract object Value { get; }

    /// <summary>
    /// Updates the reference on the other entity's side and passes updateInverse false, so the call
    /// does not bounce back to this reference and recurse. Null or pending wrappers are skipped.
    /// </summary>
    protected void AddRelatedEntity(EntityWrapper fromEntity, EntityWrapper relatedEntity, EntityRelationLink link) {
      if (fromEntity.IsNullOrPendingEntity) {
        return;
      }
      var entityRef = fromEntity.ReferenceManager.Get(link);
      entityRef.AddEntity(relatedEntity.Entity, false);
    }

    protected void RemoveRelatedEntity(EntityWrapper fromEntity, EntityWrapper relatedEntity, EntityRelationLink link) {
      if (fromEntity.IsNullOrPendingEntity) {
        return;
      }
      var entityRef = fromEntity.ReferenceManager.Get(link);
      entityRef.RemoveEntity(relatedEntity.Entity, false);
    }

    /// <summary>
    /// Trace of the cases: if the new value is detached and the owner is not, the new value joins
    /// the owner's manager; if the owner is detached and the new value is not, the owner joins the
    /// new value's manager; if both are detached, only an entity group is taken from whichever side
    /// still has a manager; if both are attached to different managers, it throws. Null and pending
    /// entities count as not detached.
    /// </summary>
    protected internal void AttachIfPossible(EntityWrapper newValueWrapper) {
      if (newValueWrapper == null) {
        return;
      }
      var newValueDetached = EntityStateFns.IsDetached(newValueWrapper.EntityState) && !newValueWrapper.IsNullOrPendingEntity;
      var thisWrapperDetached = EntityStateFns.IsDetached(FromWrapper.EntityState) && !FromWrapper.IsNullOrPendingEntity;
      if (newValueDetached && !thisWrapperDetached) {
        FromWrapper.EntityManager.AddEntityWrapper(newValueWrapper);
      } else if (thisWrapperDetached && !newValueDetached) {
        newValueWrapper.EntityManager.AddEntityWrapper(FromWrapper);
      } else if (thisWrapperDetached && newValueDetached) {
        if (FromWrapper.EntityManager != null) {
          newValueWrapper.EntityGroup = FromWrapper.EntityManager.GetEntityGroup(newValueWrapper.Entity.GetType());
        } else if (newValueWrapper.EntityManager != null) {
          FromWrapper.EntityGroup = newValueWrapper.EntityManager.GetEntityGroup(FromWrapper.Entity.GetType());
        }
      } else if (newValueWrapper.EntityManager != FromWrapper.EntityManager) {
        throw new Exception("Cannot assign entities from one entity manager to another unless the entity on one side or the other is detached.");
      }
      // otherwise its OK
    }

    public virtual bool IsLoaded {
      get { return _isLoaded; }
      set {
        // The owner is notified only when the flag actually changes, so its loaded-property list
        // gets no repeated entries.
        if (_isLoaded == value) {
          return;
        }
        _isLoaded = value;
        FromWrapper.AddLoadedNavigationPropertyName(PropertyName, _isLoaded);
      }
    }
    private bool _isLoaded;

    /// <summary>
    /// Resets the flag field and removes the property from the owner's loaded-property list.
    /// </summary>
    internal virtual void Clear() {
      // Notifies the owner only when the flag was set, so clearing an unloaded reference makes no
      // call.
      if (_isLoaded) FromWrapper.AddLoadedNavigationPropertyName(PropertyName, false);
      _isLoaded = false;
    }

    public override bool Equals(object obj) {
      var entityRef = obj as EntityReferenceBase;
      if (entityRef == null) {
        return false;
      }

      // The exact runtime type must match, so a scalar and a list reference on the same owner and
      // link are never equal.
      if (!this.GetType().Equals(obj.GetType())) {
        return false;
      }

      // compare FromWrapper 
      if (!(FromWrapper.Equals(entityRef.FromWrapper))) {
        return false;
      }

      if (!Link.Equals(entityRef.Link)) {
        return false;
      }
      return true;
    }

    public override int GetHashCode() {
      // Built from the same three parts as Equals, which keeps equal references hashing alike.
      return this.GetType().GetHashCode() ^ FromWrapper.GetHashCode() ^ Link.GetHashCode();
    }

    /// <summary>
    /// Checks run in order. No manager, DoNotLoad, a running cache query or a disconnected manager
    /// each give CacheOnly. Default follows the manager's default fetch strategy only when that
    /// strategy is CacheOnly, and otherwise becomes DataSourceThenCache. Load always gives
    /// DataSourceThenCache. Example: Default with a manager default of DataSourceOnly gives
    /// DataSourceThenCache.
    /// </summary>
    protected FetchStrategy GetApplicableFetchStrategy(EntityReferenceStrategy eRefStrategy) {
      if (FromWrapper.EntityManager == null) {
        return FetchStrategy.CacheOnly;
      }

      var disableLazyLoad = eRefStrategy.LoadStrategy == EntityReferenceLoadStrategy.DoNotLoad;
      if ( disableLazyLoad || FromWrapper.EntityManager.IsExecutingCacheQuery || !FromWrapper.EntityManager.IsConnected) {
        return FetchStrategy.CacheOnly;
      }

      if (eRefStrategy.LoadStrategy == EntityReferenceLoadStrategy.Default) {
        var fs = FromWrapper.EntityManager.DefaultQueryStrategy.FetchStrategy;
        if (fs == FetchStrategy.CacheOnly) {
          return fs;
        } else {
          return FetchStrategy.DataSourceThenCache;
        }
      } else if (eRefStrategy.LoadStrategy == EntityReferenceLoadStrategy.Load) {
        return FetchStrategy.DataSourceThenCache;
      } else {
        throw new Exception("Invalid Load Strategy: " + eRefStrategy.LoadStrategy);
      }
    }

    /// <summary>
    /// Uses the Load strategy, so the subclasses skip their "Default and already loaded" shortcut
    /// and query again. The result is discarded, because the reference's stored value is updated as
    /// a side effect.
    /// </summary>
    public void Load(MergeStrategy mergeStrategy) {
      if (mergeStrategy == MergeStrategy.NotApplicable) {
        throw new ArgumentException("MergeStrategy of NotApplicable is not valid for Refresh method");
      }
      var eRefStrategy = new EntityReferenceStrategy(EntityReferenceLoadStrategy.Load, mergeStrategy);
      GetEntities(eRefStrategy);
    }

    internal abstract void FixupReferences();

    internal abstract void UndeleteReferences();

    private static EntityReferenceBase GetPrototype(EntityRelationLink relationLink) {
      // The lock is held while the prototype is built, so two threads cannot build separate
      // prototypes for the same link.
      lock (__lock) {
        EntityReferenceBase prototype;
        if (!__prototypeMap.TryGetValue(relationLink, out prototype)) {
          prototype = EntityReferenceBase.Create(relationLink);
          __prototypeMap[relationLink] = prototype;
        }
        return prototype;
      }
    }

    /// <summary>
    /// Zero, One or ZeroOrOne gives a scalar reference; anything else gives a list reference typed to
    /// the target role's entity type.
    /// </summary>
    private static EntityReferenceBase Create(EntityRelationLink relationLink) {
      object value;
      // This will create an EntityReference of the correct type.
      if (relationLink.ToRole.Multiplicity == Multiplicity.Zero || relationLink.ToRole.Multiplicity == Multiplicity.One || relationLink.ToRole.Multiplicity == Multiplicity.ZeroOrOne) {
        // Zero, One and ZeroOrOne all map to the scalar form; every other multiplicity falls to
        // the list form below.
        value = TypeFns.ConstructGenericInstance(typeof(ScalarEntityReference<>), new Type[] { relationLink.ToRole.EntityType }, null, relationLink);
      } else {
        // Multiplicity.Many;
        value = TypeFns.ConstructGenericInstance(typeof(ListEntityReference<>), new Type[] { relationLink.ToRole.EntityType }, null, relationLink);
      }
      var newEntityRef = (EntityReferenceBase)value;
      return newEntityRef;
    }
  }
}
