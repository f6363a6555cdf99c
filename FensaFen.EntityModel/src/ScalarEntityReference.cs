using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Represents an optional navigation property on a primary (dependent) entity.
  /// </summary>
  /// <typeparam name="T">The navigation property type. Must be an <see cref="IEntity"/>.</typeparam>
  [DataContract]
  public class ScalarEntityReference<T> : EntityReferenceBase, IScalarEntityReference where T : class {

    /// <summary>
    /// Set while this reference writes foreign key values, so that a change notification raised by
    /// that write does not make RefreshForFkChange look the related entity up again.
    /// </summary>
    private bool _fkSetInProgress;
    private EntityAspect _valueWrapper;

    //////////////////////////////////////////////////
    /// Constructor and overrides
    //////////////////////////////////////////////////

    /// <summary>
    /// Initializes an EntityReferenceBase to represent the reference not yet established
    /// </summary>
    /// <param name="fromWrapper"></param>
    /// <param name="link"></param>
    public ScalarEntityReference(EntityAspect fromWrapper, EntityRelationLink link)
      : base(fromWrapper, link) {
      // A newly added dependent has nothing in the datasource to fetch, so it starts as loaded and
      // navigation returns the current value instead of querying.
      if (FromWrapper != null && EntityStateFns.IsAdded(FromWrapper.EntityState) &&
        Link.ToRole.EntityRelationRefConstraint == EntityRelationRefConstraint.Dependent) {
        IsLoaded = true;
      }
    }

    protected override EntityReferenceBase Clone(EntityAspect fromWrapper) {
      return new ScalarEntityReference<T>(fromWrapper, Link);
    }

    internal T GetValue() {
      return GetEntity(Strategy);
    }

    internal void SetValue(T value) {
      SetEntity(value, true, true);
    }

    //////////////////////////////////////////////////
    /// Public methods
    //////////////////////////////////////////////////
     
    public override IEnumerable GetEntities(EntityReferenceStrategy strategy) {

      var entity = GetEntity(strategy);
      return entity != null ? new T[] { entity } : Enumerable.Empty<T>();
    }

    /// <summary>
    /// Return the referenced Entity, or NullEntity.
    /// </summary>
    /// <returns>The referenced Entity, or NullEntity</returns>
    public T GetEntity(EntityReferenceStrategy strategy) {

      // Serialization always gets current value and does nothing else
      if (FromWrapper.SerializationContext != null) return TypedValue;

      // If the FromEntity is a Null entity, return NullEntity
      if (FromWrapper.IsNullEntity) {
        // Passing null to InformPendingEntityOfRealEntity tells any pending placeholder for this
        // link that it resolves to nothing.
        InformPendingEntityOfRealEntity(null);
        return GetNullEntity();
      }

      // A detached FromEntity returns just the current value
      if (EntityStateFns.IsDetached(FromWrapper.EntityState)
          && !FromWrapper.IsPendingEntity) return TypedValue;

      // If the ER load is forbidden, return the current value
      var fStrat = GetApplicableFetchStrategy(strategy);
      // CacheOnly is checked before the pending-entity test, so a forbidden load never creates a
      // placeholder.
      if (fStrat == FetchStrategy.CacheOnly) return TypedValue;

      // If entity is a pending entity, return the pending entity
      if (FromWrapper.IsPendingEntity) return CreateOrFindPendingEntity(strategy);

      // If not ReloadStrategy and has already been traversed, return current value
      if (strategy.LoadStrategy == EntityReferenceLoadStrategy.Lazy && IsLoaded)
        return TypedValue;

      // Need to query, but if query does not happen, return the current value
      QueryForEntity(strategy);
      // On the async path this is the pending placeholder that QueryForEntity just assigned, not
      // the queried entity.
      return TypedValue;
    }

    public override void AddEntity(object entity, bool updateInverseValues) {
      SetEntity((T)entity, true, updateInverseValues);
    }

    /// <summary>
    /// Removing an entity that is already detached clears only this reference and leaves the
    /// foreign key values as they are.
    /// </summary>
    public override void RemoveEntity(object entity, bool updateInverseValues) {

      // If the entity has already been detached, just clear out ourselves
      // But, we should not clear the referencing FK
      if (EntityStateFns.IsDetached(EntityAspect.Wrap(entity).EntityState)) {
        SetEntity(default(T), false, updateInverseValues);
      } else {
        SetEntity(default(T), true, updateInverseValues);
      }
    }

    private void SetEntity(T newValue, bool updateFkValues, bool updateInverseValues) {

      var newWrapper = EntityAspect.Wrap(newValue);

      // Serialization always gets current value and does nothing else
      // We must set the value on the entity during deserialization
      // because we don't have access to the EntityManager, which
      // does not exist during deserialization. The EntityManager
      // property may only be set once and that will be done by the
      // EntityManager when the entity is attached.
      if (FromWrapper.SerializationContext != null) {
        // The value is stored raw here, with no inverse update and no foreign key sync, because no
        // EntityManager is available during deserialization.
        _valueWrapper = newWrapper;
        return;
      }

      // Do nothing if we're not changing anything
      if (Object.Equals(newValue, TypedValue)) return;

      // If there is already a related entity, attach it if possible
      AttachIfPossible(newWrapper);

      // Remove existing to-entity's reference back to FromEntity.
      if (!IsEmpty) {
        // The old entity's back-reference must be removed before _valueWrapper is replaced,
        // because afterwards the old wrapper can no longer be reached.
        if (updateInverseValues)
          RemoveRelatedEntity(_valueWrapper, FromWrapper, Link.GetInverse());
      }

      // Replace old entity
      _valueWrapper = newWrapper;

      // The MarkAsLoaded call above from AttachIfPossible may not have fired if we 
      // were already in the process of navigating that entity; so we ensure
      // the expected IsLoaded value here. This can, for example, happen during a
      // merge operation to an existing database entity: both servers and clients
      // create new entities for the DB-provided versions, which delegate to the
      // originals for their ER's, so the related entity is never attached because it
      // is already in the process of being attached, but we need to set it anyway.
      if (newValue != default(T)) {
        // A default value does not reset IsLoaded, so clearing a loaded reference does not trigger
        // a new query.
        IsLoaded = true;
      }

      // If this is one side of a FK relation, update the owner with the relevant changes
      if (updateFkValues) UpdateFkForNewToEntity(newWrapper);

      // If there is a new to-entity, make it's reference back to FromEntity consistent.
      if (!IsEmpty) {
        if (updateInverseValues)
          AddRelatedEntity(newWrapper, FromWrapper, Link.GetInverse());
      }
      
    }

    private void QueryForEntity(EntityReferenceStrategy strategy) {

      // Only the PK path can return null: the FK query is always built, so IsLoaded is set without
      // querying only when the key is incomplete.
      IEntityQuery query = null;

      // Check whether this reference foreign key is the primary key of the dependent entity.
      if (Link.ToRole.Properties.All(p => p.IsPartOfKey)) {
        // Since we are the dependent entity and the FK matches the PK, build a PK query
        query = BuildPkQuery();
      } else {
        // Otherwise, build a dependent query
        query = BuildFkQuery();
      }

      // If We were able to build the query
      if (query != null) {

        // Merge operation always forces datasource access. This defaults to ReloadStrategy if not specified.
        var qStrategy = QueryStrategy.DataSourceOnly.With(strategy.MergeStrategy);

        query = query.With(qStrategy);

        if (FromWrapper.InternalEntityManager.UseAsyncNavigation) {

          // Set the FK to a PendingEntity
          var pendingEntity = CreateOrFindPendingEntity(strategy);
          // The placeholder is assigned with foreign key sync before the async query starts, so
          // readers see a pending entity until QueryCallback replaces it.
          SetEntity(pendingEntity, true, true);
          query.ExecuteAsync(QueryCallback);

          // Don't mark this as Loaded yet - we want it to remain Load Pending until
          // query is complete and we've default the ER (see comments in QueryCallback).
        } else {
          // If nothing is found, FirstOrNullEntity may return a null entity; in either case
          // SetEntity and IsLoaded run, so the lookup is not repeated.
          var entity = (T)query.FirstOrNullEntity();
          SetEntity(entity, true, true);
          IsLoaded = true;
        }
      } else {
        // No indicator that an EntityKey is available. Setting IsLoaded=True
        // will prevent repeatedly re-trying and should be OK since query-based
        // ER's are never dependent entities. But some static ER's are (i.e., Missions -> ScoutBadges
        // where ScoutBadges datbase PK == EntityRelation FK), so we could be in the static case
        // where we can't build a FK query and don't have a FK or PK to do a query so
        // we just repeatedly try, which really doesn't hurt anything. Returning null here
        // (potentially with several repeated empty callbacks) makes the demo nicer, although
        // the fact that we don't have an onmemory related entity here is an application issue:
        // if the demo did a query like this: db.Missions.Select(a => new { a.ScoutBadges }).Execute();
        // all ScoutBadges would be loaded and we wouldn't end up here at all.
        IsLoaded = true;
      }

    }

    internal override void Clear() {
      base.Clear();
      _valueWrapper = null;
    }

    void IScalarEntityReference.RefreshForFkChange() {
      // Don't change related entity if we are doing so as a result if a FK change
      if (_fkSetInProgress) return;

      // No worries here about mapping the EntityState because we've already
      // done so in order of the ER set's mapping.
      var relatedEntity = FindToEntity();
      // When no matching entity is cached, IsLoaded is reset so that the next navigation queries
      // for it.
      if (relatedEntity == null) IsLoaded = false;
      // updateFkValues is false because the foreign key has just changed and is the source of the
      // new value.
      SetEntity(relatedEntity, false, true);
    }

    // Used by EntityManager or ManyToMany sets to repair state after a
    // clean reload from the datasource as part of a Merge operation.
    internal override void FixupReferences() {

      if (EntityStateFns.IsDeletedOrDetached(FromWrapper.EntityState)) {
        // If we've already cascade deleted from another EntityReference, nothing to do here
        if (Link.ShouldCascadeDeletes && EntityStateFns.IsDeleted(FromWrapper.EntityState)) return;

        // If there were no related entities, we've got nothing to do
        if (IsEmpty) return;

        // We've cleared any FK values if we marked as Detached
        // Just clear out the related entities here.
        var inverseLink = Link.GetInverse();
        // The inverse side is updated with updateInverseValues false, because the from-entity is
        // already deleted or detached.
        EntityAspect.Wrap(TypedValue).GetEntityReference(inverseLink).RemoveEntity(FromWrapper.Entity, false);
      } else if (IsEmpty) {
        // If we don't have a populated value, try to repair the state
        var relatedEntity = FindToEntity();
        if (relatedEntity == null) {
          // Still unresolved. Probably somehow deferred due to cyclic dependencies.
          // We'll have to wait until it's found.
          // Make sure that we have a fully populated EntityKey (no default values allowed)
          EntityKey key = GetToEntityKey();
          // An incomplete key or one with default values cannot identify a parent, so it is not
          // queued for later repair.
          if (key != null && !key.HasDefaultValue) {
            // Put this aspect in the map to be repaired later
            FromWrapper.InternalEntityManager.UnresolvedParentMap.AddToMap(key, Link.GetInverse(), FromWrapper);
          }
        } else {
          SetEntity(relatedEntity, false, true);
        }
      }
    }

    // Used by EntityManager or ManyToMany sets to repair state after a
    // clean reload from the datasource as part of a Merge operation.
    internal override void UndeleteReferences() {

      // If there were no related entities, we've got nothing to do
      if (IsEmpty) return;

      // Related entity still is there but the inverse referene was cleaned up. Restore it.
      var inverseLink = Link.GetInverse();
      EntityAspect.Wrap(TypedValue).GetEntityReference(inverseLink).AddEntity(FromWrapper.Entity, false);
    }

    //////////////////////////////////////////////////
    /// Private helper methods
    //////////////////////////////////////////////////

    private IEntityQuery BuildFkQuery() {
      // Build an ad-hoc query on the dependent entity

      return new EntityRelationQuery(FromWrapper, Link);
    }

    private IEntityQuery BuildPkQuery() {
      // Build query by PK. Will return null if the EntityKey can't be produced,
      // which can happen if we're navigating an entity with a temp EntityKey
      var key = GetToEntityKey();
      // Returns null when any FK value is null, for example while a reference is only partly set.
      if (key == null) return null;

      // If the RE returns a "null" or "none found" result, we don't want that
      // coming onto the cache
      var query = key.ToKeyQuery().With(FromWrapper.InternalEntityManager);
      return query;
    }

    private EntityKey GetToEntityKey() {

      // Check if we've got a full PK we can apply (reference being established may not be complete)
      object[] keyValues = FromWrapper.GetValuesRaw(Link.FromRole.Properties);
      // A single null component, for example one of two key columns, makes the whole key unusable.
      if (keyValues.Any(v => v == null)) return null;

      // Build a prototype EntityKey to query by PK
      return new EntityKey(Link.ToRole.EntityType, keyValues, false);

    }

    private void UpdateFkForNewToEntity(EntityAspect toWrapper) {
      // We don't want this attempting to get related entity when the FK is being set

      try {
        // The flag is reset in finally, so an exception thrown from UpdateOtherProperties cannot
        // leave RefreshForFkChange disabled.
        _fkSetInProgress = true;
        if (Link.ToRole.EntityRelationRefConstraint == EntityRelationRefConstraint.Dependent) {
          // This is the dependent end (child). We're the ER that points toward its Principal end (parent)
          // Update the FromEntity's FK properties with the PK property values from the ToEntity.
          UpdateOtherProperties(Link.GetInverse(), toWrapper, FromWrapper);
        } else {
          // This is the Principal end (parent). We're the ER that points toward its dependent end (child)
          // Update the ToEntity's FK properties with the PK property values from the FromEntity.
          UpdateOtherProperties(Link, FromWrapper, toWrapper);
        }
      } finally {
        _fkSetInProgress = false;
      }
    }

    // Update the dependent side of a FK EnterityRelation with values from the Principal side,
    // or null/default if the EntityReference is cleared.
    // This is called in one of two directions. When called from a DependentEntity EntityReferenceAspect
    // The FromWrapper is the DependentEntity, whose FK values are being updated.
    // When called from a PrincipalEntity EntityReferenceAspect, the roles are reversed and the ToWrapper
    // is the DependentEntity.
    // There is mostly shared logic, correct processing requires inverting the perspective of data flow.
    private void UpdateOtherProperties(EntityRelationLink relationLink, EntityAspect fromWrapper, EntityAspect toWrapper) {

      // If the FromEntity is disconnected, we never update either end
      if (fromWrapper == null) return;
      // Nothing is written when both ends are detached.
      if (EntityStateFns.IsDetached(fromWrapper.EntityState)
          && toWrapper != null
          && EntityStateFns.IsDetached(toWrapper.EntityState)) return;

      // Cleanup Mode: If the ToEntity is null, clear out the FromEntity.
      var fkProperties = relationLink.FromRole.Properties;
      // A null, pending, deleted or detached target counts as clearing, so FK values are set to
      // null, or to the type's default when the property is not nullable.
      bool toIsClearing = toWrapper == null || toWrapper.IsNullOrPendingEntity || EntityStateFns.IsDeletedOrDetached(toWrapper.EntityState);
      if (toIsClearing) {
        // Can't default PK values of a tracked entity. We can get here if someone sets an ER
        // on an attached entity to null, as can happen with navigation code.
        if (fkProperties.Any(p => p.IsPartOfKey)) return;
        fkProperties.ForEach(prop => {
          var newValue = (prop.IsNullable) ? null : EntityMetadata.GetDefaultValue(prop.DataType);
          fromWrapper.SetValueWithChangeNotification(prop, newValue);
        });
        return;
      }

      // Update the FromEntity's properties with the correct values from the ToEntity.
      var toProperties = relationLink.ToRole.Properties;
      if (fkProperties.Any(p=>p.IsPartOfKey)) {

        // if changing PK, check for any other related navigation properties and refuse to change
        // the FK since it would cause orphaning of any other relations. 
        // Basically, a deterministic way of always throwing exceptions in cyclic dependency scenarios.
        var referencesOfFrom = fromWrapper.ReferenceManager.InternalReferences
          .Where(r => r.Link.FromRole.EntityRelationRefConstraint == EntityRelationRefConstraint.Principal).ToList();
        if (referencesOfFrom.Any(r => !r.IsEmpty && r != this)) {
          // The exception is thrown only when a key-part value would actually change; assigning
          // the same key values is allowed.
          if (fkProperties.Where((p, i) => p.IsPartOfKey && !Object.Equals(fromWrapper.GetValueRaw(p), toWrapper.GetValueRaw(toProperties[i]))).Any()) {
            string msg = String.Format("You may not change the entity’s EntityKey (currently ‘{0}’) while any of its related, dependent " + 
              "entities are in the entity cache. Are you sure you want to change the EntityKey? " + 
              "Consider reordering your operations such that you set the EntityKey first. " + 
              "Alternatively you could detach the entity or remove its dependent entities before " +
              "trying again but be aware that you risk orphaning the dependent entities.", fromWrapper.EntityKey);
            throw new InvalidOperationException(msg);
          }
        }
      }
      for (int i = 0; i < fkProperties.Length; i++) {
        // FK properties and to-properties are matched by position, so both roles must list the
        // same number of properties in the same order.
        fromWrapper.SetValue(fkProperties[i], toWrapper, toProperties[i]);
      }
    }

    // Try to retrieve the related entity without causing a fetch via QueryForEntity
    // This only happens immediately after an FK change and the attempt to retrieve
    // correct related entity immediately before resorting to a fetch. If there's any
    // "#pending" FK stuff, who cares, don't press our luck because it won't be related yet
    // and we'll then just fetch.
    private T FindToEntity() {
      EntityAspect toWrapper;
      if (Link.ToRole.Properties.All(p => p.IsPartOfKey)) {
        // Since we are the dependent entity and the FK matches the dependent end PK, build a PK query
        EntityKey key = GetToEntityKey();
        if (key == null) return default(T);
        // The false argument is passed through unchanged to FindEntityWrapper and
        // FindRelatedWrapper; the lookup itself does not start a query.
        toWrapper = FromWrapper.InternalEntityManager.FindEntityWrapper(key, false);
      } else {
        toWrapper = FromWrapper.FindRelatedWrapper(Link, false);
      }
      if (toWrapper == null) return default(T);
      return (T)toWrapper.Entity;
    }

    //////////////////////////////////////////////////
    /// Properties
    //////////////////////////////////////////////////

    internal override bool IsEmpty {
      get {
        // Null or NullEntity are considered to be Empty contents
        return _valueWrapper == null || _valueWrapper.IsNullEntity;
      }
    }

    internal override object Value {
      get { return TypedValue; }
    }

    internal override IList Values {
      // Always one element: when the reference is empty, that element is the null entity or null.
      get { return new List<T>() { TypedValue }; }
    }

    private T TypedValue {
      get {
        if (_valueWrapper != null) return (T)_valueWrapper.Entity;
        // Without an EntityManager this returns default(T), which is null because T is a class.
        return GetNullEntity();
      }
    }

    private T GetNullEntity() {
      var entityManager = FromWrapper.InternalEntityManager;
      return (entityManager == null) ? default(T) : entityManager.GetNullEntity<T>();
    }

    private void InformPendingEntityOfRealEntity(EntityAspect realEntity) {

      // A pending entity is never recorded as the real value of another pending entity.
      if (realEntity != null && realEntity.IsPendingEntity) return;
      var item = PendingEntityMap.FindByLink(FromWrapper, Link);
      if (item == null) return;
      EntityAspect pendingEntityWrapper = item.PendingWrapper;
      PendingEntityMap.Update(pendingEntityWrapper, realEntity);
    }

    private T CreateOrFindPendingEntity(EntityReferenceStrategy strategy) {
      T pendingEntity;
      var item = PendingEntityMap.FindByLink(FromWrapper, Link);
      if (item == null) {
        pendingEntity = FromWrapper.InternalEntityManager.CreateEntity<T>();
        EntityAspect pendingWrapper = EntityAspect.Wrap(pendingEntity);
        pendingWrapper.IsPendingEntity = true;
        PendingEntityMap.Add(FromWrapper, Link, strategy, pendingEntity);
      } else {
        pendingEntity = (T)item.PendingWrapper.Entity;
      }
      // The placeholder is set without foreign key sync or inverse update, so the dependent's FK
      // values are not overwritten by it.
      SetEntity(pendingEntity, false, false);

      return pendingEntity;
    }

    //////////////////////////////////
    // Async query extriactor
    //////////////////////////////////

    private void QueryCallback(EntityQueryOperation op) {

      // Get the strongly typed version of the value
      var tValue = TypedValue;

      // Take the first returned value, let null or NullEntity be found
      var first = op.Results.Cast<T>().FirstOrDefault();

      // If the query didn't return the EntityKey, create a new NullEntity and default the ER.
      // If The query return a detached entity or null, discard all that and supply an
      // initialized null entity, just as a query does. Prevents users from accidentally
      // assigning null entities manually when queries for them return entirely non-existent
      // EntityKeys (could choose to make this optional - it exists as a way to prevent users from
      // setting ER's to detached Null Entities, which can't work).
      if (first == null || EntityStateFns.IsDetached(EntityAspect.Wrap(first).EntityState)) {
        first = GetNullEntity();
        // A null entity is assigned without foreign key sync, so the existing FK values are kept.
        SetEntity(first, false, false);
      } else {
        // otherwise, replace the related entity even if the original was a pending entity;
        // The new one will have come with an old FK
        SetEntity(first, true, true);
      }

      // Mark as Loaded only after null entity is assigned - otherwise there's a small
      // window where the entity is marked as navigated but has a null value if queried repeatedly.
      IsLoaded = true;

      // Inform any pending entities of the real related entity, if any.
      InformPendingEntityOfRealEntity(EntityAspect.Wrap(first));
      
    }

  }
}
