/*
 * Keeps the single-entity side of a relation for one owner, storing the related entity's wrapper
 * in _valueWrapper. When nothing is set, it substitutes the entity manager's null entity. Reads go
 * through GetEntity, which often serves the stored value without querying, and otherwise runs a
 * primary-key or relation query. With async navigation, a pending placeholder entity is set at
 * once and replaced when the callback arrives. Writes go through SetEntity: it attaches entities
 * across managers, removes the owner from the old target's inverse reference, copies foreign-key
 * values, and adds the owner to the new target's inverse. _fkSetInProgress makes
 * RefreshForFkChange do nothing while SetEntity writes foreign keys.
 */
namespace FensaFen.EntityModel {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.Serialization;
  using FensaFen.Core;

  /// <summary>
  /// A navigation reference from an entity to a single related entity.
  /// </summary>
  /// <typeparam name="T">The type of the related entity.</typeparam>
  [DataContract]
  public class ScalarEntityReference<T> : EntityReferenceBase, IScalarEntityReference where T : class {
    private bool _fkSetInProgress;

    public ScalarEntityReference(EntityWrapper fromEntity, EntityRelationLink link)
      : base(fromEntity, link) {
      // When the target role is the dependent side, the foreign key lives on the target (see
      // UpdateFkForNewToEntity). A newly added owner therefore has no stored target, so the
      // reference starts as loaded.
      var mustBeLoaded =
        FromWrapper != null &&
        EntityStateFns.IsAdded(FromWrapper.EntityState) &&
        this.Link.ToRole.EntityRelationRefConstraint == EntityRelationRefConstraint.Dependent;
      if (mustBeLoaded) {
        IsLoaded = true;
      }
    }

    protected override EntityReferenceBase Clone(EntityWrapper fromEntity) {
      return new ScalarEntityReference<T>(fromEntity, this.Link);
    }

    internal T GetValue() {
      return GetEntity(Strategy);
    }

    internal void SetValue(T value) {
      SetEntity(value, true, true);
    }

    /// <summary>
    /// Yields zero or one element. With a manager present, the single element may be the manager's
    /// null entity, because GetEntity returns that instead of null.
    /// </summary>
    public override IEnumerable GetEntities(EntityReferenceStrategy strategy) {
      var entity = GetEntity(strategy);
      if (entity != null) {
        return new T[] { entity };
      } else {
        return Enumerable.Empty<T>();
      }
    }

    /// <summary>
    /// Check order: deserialization, a null owner, a detached non-pending owner and a CacheOnly
    /// strategy all return without querying. A pending owner gets a placeholder target. A Default
    /// read of a loaded reference returns the stored value. Only then is a query run.
    /// </summary>
    public T GetEntity(EntityReferenceStrategy strategy) {
      // If we are in the process of being deserialized, then any related fields should just be written to.
      // result is that no side effects happen outside of this serialization context.
      if (FromWrapper.SerializationContext != null) {
        return TypedValue;
      }
      // Resolves any pending entry for this link with no real entity before returning the null
      // entity.
      if ((FromWrapper.IsNullEntity)) {
        InformPendingEntityOfRealEntity(null);
        return GetNullEntity();
      }
      if ((EntityStateFns.IsDetached(FromWrapper.EntityState)) && !FromWrapper.IsPendingEntity) {
        return TypedValue;
      }

      var fetchStrategy = GetApplicableFetchStrategy(strategy);
      if (fetchStrategy == FetchStrategy.CacheOnly) {
        return this.TypedValue;
      }

      if (FromWrapper.IsPendingEntity) {
        return CreateOrFindPendingEntity(strategy);
      }

      if (strategy.LoadStrategy == EntityReferenceLoadStrategy.Default && IsLoaded) {
        return this.TypedValue;
      }

      QueryForEntity(strategy);
      return TypedValue;
    }

    public override void AddEntity(object entity, bool updateInverseValues) {
      SetEntity((T)entity, true, updateInverseValues);
    }

    /// <summary>
    /// Clears the reference no matter which entity is passed. The entity's state only decides
    /// whether foreign keys are reset: a detached entity leaves them untouched.
    /// </summary>
    public override void RemoveEntity(object entity, bool updateInverseValues) {
      if (EntityStateFns.IsDetached(EntityWrapper.Wrap(entity).EntityState)) {
        SetEntity(null, false, updateInverseValues);
      } else {
        SetEntity(null, true, updateInverseValues);
      }
    }

    /// <summary>
    /// Steps in order: attach across managers, remove the owner from the old target's inverse,
    /// store the new wrapper, mark loaded for non-null values, write foreign keys, then add the
    /// owner to the new target's inverse. IsEmpty is read before and after _valueWrapper changes,
    /// so the first check covers the old target and the second covers the new one.
    /// </summary>
    private void SetEntity(T newValue, bool updateFkValues, bool updateInverseValues) {
      var newValueWrapper = EntityWrapper.Wrap(newValue);
      // If in process of serialization - just get out after storing this relationship.
      if (FromWrapper.SerializationContext != null) {
        // we cache the valueWrapper because we don't want to cause sideeffects on a partially built entity
        _valueWrapper = newValueWrapper; 
        return;
      }

      // Setting the current value again is a no-op. This also stops an inverse update from looping
      // back here.
      if (object.Equals(newValue, TypedValue)) {
        return;
      }

      AttachIfPossible(newValueWrapper);

      if (!IsEmpty) {
        if (updateInverseValues) {
          RemoveRelatedEntity(this._valueWrapper, FromWrapper, Link.GetInverse());
        }
      }

      _valueWrapper = newValueWrapper;
      // Setting null leaves IsLoaded as it was.
      if (newValue != null) {
        this.IsLoaded = true;
      }
      if (updateFkValues) {
        UpdateFkForNewToEntity(newValueWrapper);
      }

      if (!IsEmpty) {
        if (updateInverseValues) {
          AddRelatedEntity(newValueWrapper, FromWrapper, Link.GetInverse());
        }
      }
    }

    private void QueryForEntity(EntityReferenceStrategy strategy) {
      IEntityQuery entityQuery = null;

      // When every target-role property is part of a key, the target is looked up by key;
      // otherwise a relation query is used. Only the key path can give null, which happens when a
      // foreign-key value is null.
      if (Link.ToRole.Properties.All(p => p.IsPartOfKey)) {
        entityQuery = BuildPkQuery();
      } else {
        entityQuery = BuildFkQuery();
      }

      if (entityQuery != null) {
        // load from data source
        var qStrategy = QueryStrategy.DataSourceOnly.With(strategy.MergeStrategy);
        entityQuery = entityQuery.With(qStrategy);

        // The placeholder is set first, so readers see a pending entity until QueryCallback swaps
        // in the real one.
        if (FromWrapper.EntityManager.UseAsyncNavigation) {
          var newEntity = CreateOrFindPendingEntity(strategy);
          this.SetEntity(newEntity, true, true);
          entityQuery.ExecuteAsync(QueryCallback, null);
        } else {
          var entity = (T)entityQuery.FirstOrNullEntity();
          this.SetEntity(entity, true, true);
          this.IsLoaded = true;
        }
      } else {
        // Entity is detached new or some fk is null
        IsLoaded = true;
      }
    }

    internal override void Clear() {
      base.Clear();
      this._valueWrapper = null;
    }

    /// <summary>
    /// Re-resolves the target from the cache after a foreign-key change. Not finding it clears
    /// IsLoaded, so the next Default read queries. updateFkValues is false, so the key just written
    /// is not overwritten.
    /// </summary>
    void IScalarEntityReference.RefreshForFkChange() {
      if (_fkSetInProgress) return;

      var entity = FindToEntity();
      if (entity == null) {
        this.IsLoaded = false;
      }
      SetEntity(entity, false, true);
    }

    internal override void FixupReferences() {
      if (EntityStateFns.IsDeletedOrDetached(FromWrapper.EntityState)) {
        if (Link.ShouldCascadeDeletes && EntityStateFns.IsDeleted(FromWrapper.EntityState)) {
          return;
        }
        if (this.IsEmpty) {
          return;
        }
        var inverseLink = Link.GetInverse();
        var eRef = EntityWrapper.Wrap(TypedValue).GetEntityReference(inverseLink);
        eRef.RemoveEntity(FromWrapper.Entity, false);
      } else {
        // An attached owner with no target looks it up in the cache. If it is still missing and
        // the key is non-null and not default, the owner is registered in the unresolved-parent
        // map under that key and the inverse link, so ListEntityReference.FixupReferences on the
        // parent can attach it later.
        if (this.IsEmpty) {
          var entity = FindToEntity();
          if (entity == null) {
            var fk = GetToEntityKey();
            if (fk == null || fk.HasDefaultValue) {
              return;
            }
            // An unresolved reference on a dependent.
            FromWrapper.EntityManager.UnresolvedParentMap.AddToMap(fk, Link.GetInverse(), FromWrapper);
          } else {
            SetEntity(entity, false, true);
          }
        }
      }
    }

    internal override void UndeleteReferences() {
      if (IsEmpty) return;
      var inverseLink = Link.GetInverse();
      var eRef = EntityWrapper.Wrap(TypedValue).GetEntityReference(inverseLink);
      eRef.AddEntity(FromWrapper.Entity, false);
    }

    private IEntityQuery BuildFkQuery() {
      return new EntityRelationQuery(FromWrapper, Link);
    }

    private IEntityQuery BuildPkQuery() {
      var entityKey = GetToEntityKey();
      if (entityKey == null) {
        return null;
      }
      var q2 = entityKey.ToKeyQuery().With(FromWrapper.EntityManager);
      return q2;
    }

    /// <summary>
    /// Reads the from-role property values raw. Any null gives no key; for example, values (5,
    /// null) return null.
    /// </summary>
    private EntityKey GetToEntityKey() {
      object[] values = FromWrapper.GetValuesRaw(Link.FromRole.Properties);
      if ((values.Any(v => v == null))) {
        return null;
      }
      return new EntityKey(Link.ToRole.EntityType, values, false);
    }

    private void UpdateFkForNewToEntity(EntityWrapper toEntity) {
      // The flag is reset in finally, so it cannot stay set after the key-change exception thrown
      // below.
      try {
        _fkSetInProgress = true;
        // A dependent target holds the key, so the owner's values are copied into the target;
        // otherwise the target's values are copied into the owner.
        if (Link.ToRole.EntityRelationRefConstraint == EntityRelationRefConstraint.Dependent) {
          // inverse of relationship is principal, so set inverse FK.
          UpdateOtherProperties(Link.GetInverse(), toEntity, this.FromWrapper);
        } else {
          UpdateOtherProperties(Link, this.FromWrapper, toEntity);
        }
      } finally {
        _fkSetInProgress = false;
      }
    }

    /// <summary>
    /// Properties are paired by index between the from role and the to role. A null, pending,
    /// deleted or detached target resets non-key properties: nullable ones become null and others
    /// take their type's default. Key properties are left untouched.
    /// </summary>
    private void UpdateOtherProperties(EntityRelationLink relationLink, EntityWrapper fromEntity, EntityWrapper toEntity) {
      if (fromEntity == null) {
        return;
      }
      var fromProperties = relationLink.FromRole.Properties;

      var isNull = (
        toEntity == null ||
        toEntity.IsNullOrPendingEntity ||
        EntityStateFns.IsDeletedOrDetached(toEntity.EntityState)
      );

      if (isNull) {
        if (fromProperties.Any(p => p.IsPartOfKey)) {
          return;
        } else {
          fromProperties.ForEach(prop => {
            var value = prop.IsNullable ? null : EntityMetadata.GetDefaultValue(prop.DataType);
            fromEntity.SetValueWithChangeNotification(prop, value);
          });
        }
      } else {
        var toProperties = relationLink.ToRole.Properties;
        // When the properties being written are key properties and the entity has another
        // non-empty reference in which it is the principal, a change of any key value throws.
        // Example: key 7 being written to 8 throws, while writing 7 again passes.
        if (fromProperties.Any(p => p.IsPartOfKey)) {
          var refs = fromEntity.ReferenceManager.InternalReferences.Where(r => r.Link.FromRole.EntityRelationRefConstraint == EntityRelationRefConstraint.Principal).ToList();
          if (refs.Any(r => (!(r.IsEmpty)) && r != this)) {
            if (fromProperties.Any((p, i) => p.IsPartOfKey && !object.Equals(fromEntity.GetValueRaw(p), toEntity.GetValueRaw(toProperties[i])))) {
              var msg = String.Format("You may not change the entity’s EntityKey (currently ‘{0}’) while any of its related, dependent entities are in the entity cache. Are you sure you want to change the EntityKey? Consider reordering your operations such that you set the EntityKey first. Alternatively you could detach the entity or remove its dependent entities before trying again but be aware that you risk orphaning the dependent entities.", fromEntity.EntityKey);
              throw new InvalidOperationException(msg);
            }
          }
        }
        for (int i = 0; i < fromProperties.Length; i++) {
          fromEntity.SetValue(fromProperties[i], toEntity, toProperties[i]);
        }
      }
    }

    /// <summary>
    /// Looks only in the cache, by key or through the relation, and returns null when nothing is
    /// found.
    /// </summary>
    private T FindToEntity() {
      EntityWrapper wrapper;
      if (Link.ToRole.Properties.All(p => p.IsPartOfKey)) {
        var key = GetToEntityKey();
        if (key == null) {
          return null;
        }
        wrapper = FromWrapper.EntityManager.FindEntityWrapper(key, false);
      } else {
        wrapper = FromWrapper.FindRelatedWrapper(Link, false);
      }
      if (wrapper == null) {
        return default(T);
      }

      return (T)wrapper.Entity;
    }

    internal override bool IsEmpty {
      get {
        // The null entity counts as empty, so SetEntity skips inverse updates for it.
        return (_valueWrapper == null) || FensaFen.EntityModel.Extensions.EntityWrapperExtensions.IsNullEntity(_valueWrapper);
      }
    }

    internal override object Value {
      get { return this.TypedValue; }
    }

    internal override IList Values {
      // Always holds one element, which may be the null entity or null.
      get { return new List<T>() { TypedValue }; }
    }

    private T TypedValue {
      get {
        if (_valueWrapper != null) {
          return (T)_valueWrapper.Entity;
        } else {
          return GetNullEntity();
        }
      }
    }

    /// <summary>
    /// Without a manager there is no null entity, so plain null is returned.
    /// </summary>
    private T GetNullEntity() {
      var em = FromWrapper.EntityManager;
      if (em == null) {
        return default(T);
      } else {
        return em.GetNullEntity<T>();
      }
    }

    private void InformPendingEntityOfRealEntity(EntityWrapper realEntity) {
      // A pending entity is never used to resolve a pending entry, which keeps a placeholder from
      // resolving to itself.
      if (realEntity != null && realEntity.IsPendingEntity) return;
      // Deal with pending entity.
      var pendingEntityKey = this.PendingEntityMap.FindByLink(FromWrapper, Link);
      if (pendingEntityKey == null) {
        return;
      }
      var pendingEntity = pendingEntityKey.PendingEntity;

      this.PendingEntityMap.Update(pendingEntity, realEntity);
    }

    /// <summary>
    /// A placeholder is created once per owner and link, flagged as pending, and then reused. It is
    /// set without foreign-key or inverse updates, so the placeholder never alters real data.
    /// </summary>
    private T CreateOrFindPendingEntity(EntityReferenceStrategy strategy) {
      T newEntity;
      var pendingEntityInfo = this.PendingEntityMap.FindByLink(FromWrapper, Link);
      if (pendingEntityInfo == null) {
        newEntity = FromWrapper.EntityManager.CreateEntity<T>();
        var wrapper = EntityWrapper.Wrap(newEntity);
        wrapper.IsPendingEntity = true;
        PendingEntityMap.Add(FromWrapper, Link, strategy, newEntity);
      } else {
        newEntity = (T)pendingEntityInfo.PendingEntity.Entity;
      }

      this.SetEntity(newEntity, false, false);
      return newEntity;
    }

    private void QueryCallback(EntityQueryOperation op) {
      var oldValue = TypedValue;
      var newValue = op.Results.Cast<T>().FirstOrDefault();
      // No result or a detached result leaves the null entity, set without foreign-key or inverse
      // updates; a real result is set with both.
      if (newValue == null || EntityStateFns.IsDetached(EntityWrapper.Wrap(newValue).EntityState)) {
        // for a pending entity the null entity of this entity manager is used.
        newValue = GetNullEntity();
        this.SetEntity(newValue, false, false);
      } else {
        this.SetEntity(newValue, true, true);
      }
      IsLoaded = true;
      InformPendingEntityOfRealEntity(EntityWrapper.Wrap(newValue));
    }

    private EntityWrapper _valueWrapper;
  }
}
