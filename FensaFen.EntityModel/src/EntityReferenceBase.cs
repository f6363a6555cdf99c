using System;
using System.Collections;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {

   /// <summary>
   /// Describes the strategy to be used for EntityReferences loading.
   /// </summary>
    [DataContract(Name = "PwERefStrategy", Namespace = DataContractNamespaces.NameSpace2009V1)]
    public class EntityReferenceStrategy {
      /// <summary>
      /// A reference strategy that will lazily load references as needed, preserving any pending changes on the referenced entities
      /// when merging the results of a query.
      /// </summary>
      public static EntityReferenceStrategy Default = new EntityReferenceStrategy(EntityReferenceLoadStrategy.Lazy,
        MergeStrategy.PreserveChanges);

      /// <summary>
      /// A reference strategy that will never load the references.
      /// </summary>
      public static EntityReferenceStrategy NoLoad = new EntityReferenceStrategy(EntityReferenceLoadStrategy.DoNotLoad,
        MergeStrategy.NotApplicable);

      /// <summary>
      /// EntityReferenceStrategy constructor.
      /// </summary>
      /// <param name="loadStrategy"></param>
      /// <param name="mergeStrategy"></param>
      public EntityReferenceStrategy(EntityReferenceLoadStrategy loadStrategy, MergeStrategy mergeStrategy) {
        this.LoadStrategy = loadStrategy;
        this.MergeStrategy = mergeStrategy;
      }


      /// <summary>
      /// How the references should be loaded.
      /// </summary>
      [DataMember]
      public EntityReferenceLoadStrategy LoadStrategy { get; internal set; }

      /// <summary>
      /// How conflicting entities should be merged.
      /// </summary>
      [DataMember]
      public MergeStrategy MergeStrategy { get; internal set; }

      /// <summary>Determines whether the specified object is equal to this Object.
      /// </summary>
      /// <param name="obj">The object to compare to this one.</param>
      /// <returns><c>true</c> if the specified object is equal to this one;
      /// otherwise, <c>false</c>.</returns>
      public override bool Equals(object obj) {
        if (obj == this) return true;
        var other = obj as EntityReferenceStrategy;
        if (other == null) return false;
        return
          LoadStrategy.Equals(other.LoadStrategy) &&
          MergeStrategy.Equals(other.MergeStrategy);
      }

      /// <summary>Acts as a hash function for a particular type.
      /// </summary>
      public override int GetHashCode() {
        return LoadStrategy.GetHashCode() ^ MergeStrategy.GetHashCode();
      }
    }

    /// <summary>
    /// The abstract base type for all EntityReferences.
    /// Represents a "null" relationship to another entity or set of Entities.
    /// </summary>
    [DataContract(Name = "ER", Namespace = DataContractNamespaces.NameSpace2009V1)]
    public abstract class EntityReferenceBase : IEntityReference {

      /// <summary>
      /// Base constructor for an EntityReference.
      /// </summary>
      /// <param name="fromWrapper"></param>
      /// <param name="link"></param>
      protected EntityReferenceBase(EntityAspect fromWrapper, EntityRelationLink link) {
        FromWrapper = fromWrapper;
        Link = link;
      }

      /// <summary>
      /// Create a new EntityReference.
      /// </summary>
      /// <param name="fromWrapper"></param>
      /// <param name="relationLink"></param>
      /// <returns></returns>
      public static EntityReferenceBase Create(EntityAspect fromWrapper, EntityRelationLink relationLink) {
        // References are copied from a prototype kept per link in the store instead of being built
        // through reflection each time.
        var eRef = EntityMetadataStore.Instance.GetEntityReferencePrototype(relationLink);
        var clonedRef = eRef.Clone(fromWrapper);
        return clonedRef;
      }

      #region IEntityReference Members

      /// <summary>
      /// The entity that owns this EntityReference.
      /// </summary>
      public object FromEntity {
        get { return FromWrapper.Entity; }
        private set { FromWrapper = EntityAspect.Wrap(value); }
      }

      /// <summary>
      /// The NavigationEntityProperty name associated with this EntityReference. This information is 
      /// not known when EntityReferences are created during deserialization. 
      /// </summary>
      public string PropertyName {
        get {
          var nep = Link.ToNavigationEntityProperty;
          return nep != null ? nep.Name : "";
        }
      }

      /// <summary>
      /// Returns the EntityWrapper that owns this EntityReference.
      /// </summary>
      protected internal EntityAspect FromWrapper { get; private set; }

      /// <summary>
      /// Returns the EntityRelationLink associated with this EntityReference.
      /// </summary>
      public EntityRelationLink Link { get; private set; }

      /// <summary>
      /// Returns whether the reference is scalar or singular.
      /// </summary>
      public bool IsScalar { get { return Link.IsScalar; } }

      /// <summary>
      /// The current EntityReferenceStrategy of this EntityReference.
      /// </summary>
      public EntityReferenceStrategy Strategy { get { return Link.ToRole.ReferenceStrategy; } }

      private bool _isLoaded = false;

      /// <summary>
      /// Returns true if all entities in the reference have been loaded. This means that either the values have been loaded from
      /// the cache or the data source at least once this session.  It also means that the underlying references have NOT been
      /// cleared via a call to Clear().
      /// </summary>
      public virtual bool IsLoaded {
        get { return _isLoaded; }
        set {
          // Setting the same value again does nothing, so the wrapper's set of loaded property
          // names is updated only on a real change.
          if (_isLoaded == value) return;
          _isLoaded = value;
          FromWrapper.AddLoadedNavigationPropertyName(PropertyName, _isLoaded);
      }
    }

      /// <summary>
      /// Refreshes the current reference using the specified merge strategy.
      /// </summary>
      /// <param name="mergeStrategy"></param>
      public void Load(MergeStrategy mergeStrategy) {
        // Rejected because it is the merge strategy of NoLoad, which never reaches the data
        // source.
        if (mergeStrategy == MergeStrategy.NotApplicable) {
          throw new ArgumentException("MergeStrategy of NotApplicable is not valid for Refresh method");
        }

        // The Load strategy maps to DataSourceThenCache in GetApplicableFetchStrategy unless the
        // entity is detached or disconnected.
        var strategy = new EntityReferenceStrategy(EntityReferenceLoadStrategy.Load, mergeStrategy);

        // loading the results with a strategy that will force a query internally.
        this.GetEntities(strategy);


      }
      #endregion

      internal abstract bool IsEmpty { get; }

      internal abstract IList Values { get; }

      internal abstract Object Value { get; }

      internal PendingEntityMap PendingEntityMap { get { return FromWrapper.InternalEntityManager.PendingEntityMap; } }

      /// <summary>
      /// Add an entity to this reference.
      /// </summary>
      /// <param name="entity"></param>
      /// <param name="updateInverse"></param>
      public abstract void AddEntity(Object entity, bool updateInverse);

      /// <summary>
      /// Remove an entity from this reference.
      /// </summary>
      /// <param name="entity"></param>
      /// <param name="updateInverse"></param>
      public abstract void RemoveEntity(Object entity, bool updateInverse);

      /// <summary>
      /// Get all associated entities contained in this references, possibly querying the server to get
      /// any missing values.
      /// </summary>
      /// <param name="strategy"></param>
      public abstract IEnumerable GetEntities(EntityReferenceStrategy strategy);

      /// <summary>
      /// Clone this EntityReference.
      /// </summary>
      /// <param name="fromEntity"></param>
      /// <returns></returns>
      protected abstract EntityReferenceBase Clone(EntityAspect fromEntity);

      internal abstract void FixupReferences();

      internal abstract void UndeleteReferences();

    /// <summary>
    /// Add the specified related entity to the specified entity's EntityReference.
    /// </summary>
    /// <param name="fromEntityWrapper"></param>
    /// <param name="relatedEntityWrapper"></param>
    /// <param name="link"></param>
    protected void AddRelatedEntity(EntityAspect fromEntityWrapper, EntityAspect relatedEntityWrapper, EntityRelationLink link) {
      // Null and pending entities hold no usable references, so the inverse side is left untouched
      // for them.
      if (fromEntityWrapper.IsNullOrPendingEntity) return;
      var eReference = fromEntityWrapper.ReferenceManager.Get(link);
      // updateInverse is false here, which stops the two ends from updating each other in an
      // endless loop.
      eReference.AddEntity(relatedEntityWrapper.Entity, false);
    }

    /// <summary>
    /// Remove the specified related entity from the specified entity's EntityReference.
    /// </summary>
    /// <param name="fromEntityWrapper"></param>
    /// <param name="relatedEntityWrapper"></param>
    /// <param name="link"></param>
    protected void RemoveRelatedEntity(EntityAspect fromEntityWrapper, EntityAspect relatedEntityWrapper, EntityRelationLink link) {
      if (fromEntityWrapper.IsNullOrPendingEntity) return;
      var eReference = fromEntityWrapper.ReferenceManager.Get(link);
      eReference.RemoveEntity(relatedEntityWrapper.Entity, false);
    }

      /// <summary>
      /// Called when one or both entities in the relation are detached.
      /// </summary>
      /// <param name="newValueWrapper"></param>
      protected internal void AttachIfPossible(EntityAspect newValueWrapper) {
        if (newValueWrapper == null) return;
        // Null and pending entities never count as detached, so they never trigger an attach.
        var newValueDetached = (EntityStateFns.IsDetached(newValueWrapper.EntityState) && !newValueWrapper.IsNullOrPendingEntity);
        var thisDetached = (EntityStateFns.IsDetached(this.FromWrapper.EntityState) && !this.FromWrapper.IsNullOrPendingEntity);
        // When exactly one side is attached, the detached side joins the attached side's manager
        // in the Added state.
        if (newValueDetached && !thisDetached) {
          // EntityManager can be null if newValueWrapper just added to the collectin but has not yet been attached to the collection
          if (FromWrapper.InternalEntityManager != null) {
              FromWrapper.InternalEntityManager.AttachEntityAspect(newValueWrapper,
                                                                    EntityState.Added);
          }
        } else if (thisDetached && !newValueDetached) {
          // EntityManager can be null if this.FromWrapper just added to the collectin but has not yet been attached to the collection
          if (newValueWrapper.InternalEntityManager != null) {
            newValueWrapper.InternalEntityManager.AttachEntityAspect(this.FromWrapper,
                                                                    EntityState.Added);
          }
        } else if (thisDetached && (newValueDetached == true)) {
          // EntityManager can be null if this.FromWrapper just added to the collectin but has not yet been attached to the collection
          if (FromWrapper.InternalEntityManager != null){
            newValueWrapper.EntityGroup = FromWrapper.InternalEntityManager.GetEntityGroup(newValueWrapper.Entity.GetType());
          } else{
            // this could also occur if this.FromWrapper just added to the collectin but has not yet been attached to the collection
            if(newValueWrapper.InternalEntityManager != null){
              FromWrapper.EntityGroup = newValueWrapper.InternalEntityManager.GetEntityGroup(FromWrapper.Entity.GetType());
            }
          }
        } else if (newValueWrapper.InternalEntityManager != this.FromWrapper.InternalEntityManager) {
          throw new Exception("Cannot assign entities from one entity manager to another unless the entity on one side or the other is detached.");
        }
      }


      /// <summary>
      /// "Clears" the EntityReference by reseting the 'isLoaded' flag to false.  Does NOT free any
      /// underlying entity references.
      /// </summary>
      internal virtual void Clear() {
        // The related entities are kept, and the loaded flag is reset along with the
        // wrapper's set of loaded property names.
        if (_isLoaded) FromWrapper.AddLoadedNavigationPropertyName(PropertyName, false);
        _isLoaded = false;
      }

    /// <summary>Determines whether the specified object is equal to this object.
    /// </summary>
    /// <param name="obj">The object to compare to this object.</param>
    /// <returns><c>true</c> if the specified object is equal to this object, 
    /// otherwise, <c>false</c>.</returns>
    public override bool Equals(object obj) {
        var other = obj as EntityReferenceBase;
        if (other == null) return false;
        // The exact runtime type is compared, so a scalar and a list reference on the same link
        // are never equal.
        if (!this.GetType().Equals(obj.GetType())) return false;
        if (!this.FromWrapper.Equals(other.FromWrapper)) return false;
        if (!this.Link.Equals(other.Link)) return false;
        return true;
      }

      /// <summary>
      /// GetHashCode
      /// </summary>
      public override int GetHashCode() {
        return this.GetType().GetHashCode() ^ this.FromWrapper.GetHashCode() ^ this.Link.GetHashCode();
      }

      #region ProtectedMembers

      /// <summary>
      /// Returns the most restrictive query strategy avaiable from an EntityRelationStrategy or its own parent EntityManager.
      /// </summary>
      /// <param name="eRefStrategy"></param>
      protected FetchStrategy GetApplicableFetchStrategy(EntityReferenceStrategy eRefStrategy) {
        // A detached entity has no manager to query with, so it can read from the cache only.
        if (FromWrapper.InternalEntityManager == null) {
          // if this entity is detached
          return FetchStrategy.CacheOnly;
        }

        if ((eRefStrategy.LoadStrategy == EntityReferenceLoadStrategy.DoNotLoad)
            || FromWrapper.InternalEntityManager.IsExecutingCacheQuery || !FromWrapper.InternalEntityManager.IsConnectedOrPending) {
          return FetchStrategy.CacheOnly;
        }

        // A Lazy strategy never asks for more than the manager's default allows; a manager limited
        // to the cache keeps the reference limited to the cache.
        if (eRefStrategy.LoadStrategy == EntityReferenceLoadStrategy.Lazy) {
          // Look at parent entityManager strategy and take the lowest
          var fs = FromWrapper.InternalEntityManager.DefaultQueryStrategy.FetchStrategy;
          if (fs == FetchStrategy.CacheOnly) {
            return fs;
          } else {
            return FetchStrategy.DataSourceThenCache;
          }
        }


        if (eRefStrategy.LoadStrategy == EntityReferenceLoadStrategy.Load) {
          return FetchStrategy.DataSourceThenCache;
        }

        // Reached only by a load strategy value added later that is not handled above.
        throw new Exception("Invalid Load Strategy: " + eRefStrategy.LoadStrategy);
      }

      #endregion

      #region Static methods

    /// <summary>
    /// Create an instance of an EntityReference given an EntityRelationLink.
    /// </summary>
    /// <param name="relationLink"></param>
    /// <returns></returns>
      internal static EntityReferenceBase Create(EntityRelationLink relationLink) {
        // One and ZeroOrOne targets get a scalar reference, and every other multiplicity gets a
        // list reference typed to the target entity.
        var entityReference = (relationLink.ToRole.Multiplicity == Multiplicity.One ||
                               relationLink.ToRole.Multiplicity == Multiplicity.ZeroOrOne)
                                  ? TypeFns.ConstructGenericInstance(typeof (ScalarEntityReference<>), new[] {relationLink.ToRole.EntityType}, null, relationLink)
                                  : TypeFns.ConstructGenericInstance(typeof (ListEntityReference<>), new[] {relationLink.ToRole.EntityType}, null, relationLink);
        return (EntityReferenceBase) entityReference;
      }

      #endregion

  }
}
