using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

using FensaFen.Util;

namespace FensaFen.Persistence {
  /// <summary>
  /// An base class for generated EntityLists or a class that provides access to 
  /// relation based entity lists. 
  /// </summary>
  public class EntityList<T> : BindableList<T> where T : Entity {
    
    /// <summary>
    /// ctor - standard collection ctor
    /// </summary>
    public EntityList() {
    }

    /// <summary>
    /// ctor - standard collection ctor
    /// </summary>
    public EntityList(IEnumerable<T> pCollection) : base(pCollection) {
    }

    /// <summary>
    /// ctor - for internal framework use only
    /// </summary>
    protected EntityList(EntityList<T> pList, bool pIsWrapper) {
    }


    private DataRowState mRemovalRowStates = DataRowState.Detached | DataRowState.Deleted;

    ///<summary>
    /// Whether this list should remove deleted entities from itself (this only applies if this list is managed by a ListManager - Default is True)
    /// </summary>
    public bool ShouldRemoveDeletedEntities {
      get { return mShouldRemoveDeletedEntities; }
      set {
        if (mShouldRemoveDeletedEntities != value) {
          mShouldRemoveDeletedEntities = value;
          if (value) {
            mRemovalRowStates = DataRowState.Detached | DataRowState.Deleted;
          }
          else {
            mRemovalRowStates = DataRowState.Detached;
          }
        }
      }
    }
    private bool mShouldRemoveDeletedEntities = true;

    /// <summary>
    /// Internal Usage.
    /// </summary>
    public void InitializeRelationConstraint(Entity pParentEntity, EntityRelation pEntityRelation, bool pRefresh) {
      if (!pEntityRelation.ParentType.IsAssignableFrom(pParentEntity.GetType())) {
        throw new InvalidOperationException("The type of 'pParentEntity' does not match the Parent type of 'pEntityRelation'");
      }
      if (!typeof(T).IsAssignableFrom(pEntityRelation.ChildType)) {
        throw new InvalidOperationException("Relation contraints can only be registered for children of an entity");
      }

      mEntityRelationFilter = new EntityRelationFilter(pParentEntity, pEntityRelation);
      Predicate<T> filter = pEntity2 => mEntityRelationFilter.IsChildOf(pEntity2);
      this.ListManager = new EntityListManager<T>(pParentEntity.PersistenceManager, filter, pEntityRelation.ChildColumns, this, pRefresh);
    }
    private EntityRelationFilter mEntityRelationFilter;

    /// <summary>
    /// Used to internally remove the relation constraint before forcing a server refetch.
    /// </summary>
    public void RemoveRelationConstraint() {
      this.ListManager = null;
      mEntityRelationFilter = null;
    }

    /// <summary>
    /// Forces a server refetch of this list using the given merge strategy. Only applicable to EntityLists mapped to a relation attached to the Parent entity of the EntityList.
    /// </summary>
    /// <param name="pMergeStrategy">MergeStrategy to use</param>
    public void ForceRefetch(MergeStrategy pMergeStrategy) {
      if (mEntityRelationFilter == null) throw new NotSupportedException("Only lists with a relationConstraint can be refreshed using ForceRefresh");

      var parentEntity = mEntityRelationFilter.Entity;
      var rel = mEntityRelationFilter.EntityRelation;
      var strategy = new QueryStrategy(FetchStrategy.DataSourceThenCache, pMergeStrategy);

      parentEntity.PersistenceManager.GetChildren<T>(parentEntity, rel, strategy, true);
    }

    /// <summary>Overridden with Entity implementation specific behavior.</summary>
    protected override void OnListChanged(ListChangedEventArgs pArgs) {
      if (!this.RaiseListChangedEvents) {
        return;
      }

      int newIndex = pArgs.NewIndex;
      if (newIndex >= 0 && newIndex < base.Count) {
        T entity = this[newIndex];

        if (this.ShouldDelete(entity)) {
          using (RaiseListChangedEventsSuppresser<T> suppresser = new RaiseListChangedEventsSuppresser<T>(this as EntityList<T>)) {
            this.RemoveAt(newIndex);
          }
          pArgs = new ListChangedEventArgs(ListChangedType.ItemDeleted, newIndex);
        }
      }
      base.OnListChanged(pArgs);
    }

    private bool ShouldDelete(T pEntity) {
      if (pEntity == null) {
        return false;
      }
      if (pEntity.IsNullEntity) {
        return false;
      }

      var entity = pEntity;
      if ((entity.RowState & mRemovalRowStates) > 0) {
        return true;
      }

      EntityListManager<T> entityListManager = ListManager as EntityListManager<T>;
      if (entityListManager == null) {
        return false;
      }

      return !entityListManager.Filter(pEntity);
    }

  }
}
