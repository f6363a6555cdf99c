using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using FensaFen.Core;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Represents an optional navigation property on a primary (dependent) entity.
  /// </summary>
  /// <typeparam name="T">The navigation property type. Must be an <see cref="IEntity"/>.</typeparam>
  public class ListEntityReference<T> : EntityReferenceBase where T : class {

    private RelatedEntityList<T> _listValue;

    //////////////////////////////////////////////////
    /// Constructors
    //////////////////////////////////////////////////

    public ListEntityReference(EntityAspect fromWrapper, EntityRelationLink link)
      : base(fromWrapper, link) {
      // Every added entity starts loaded here, whatever its role, because a new parent cannot have
      // children in the datasource.
      if (FromWrapper != null && EntityStateFns.IsAdded(FromWrapper.EntityState))
        IsLoaded = true;
    }

    protected override EntityReferenceBase Clone(EntityAspect fromWrapper) {
      return new ListEntityReference<T>(fromWrapper, Link);
    }

    public override IEnumerable GetEntities(EntityReferenceStrategy strategy) {
      return GetRelatedEntityList(strategy);  
    }

  
    /////////////////////////////////////////////////
    /// Public Methods
    /////////////////////////////////////////////////

    internal RelatedEntityList<T> GetListValue() {
      return GetRelatedEntityList(Strategy);
    }

    internal RelatedEntityList<T> GetRelatedEntityList(EntityReferenceStrategy erStrategy) {

      // It's okay to access the value not materialized from fetch during 
      // serialization, and we just previously removed any value in this list
      if (FromWrapper.SerializationContext != null) return InternalList;

      // For a null entity, just supply an empty list (Design choice: afford convenience for a null entity?)
      if (FromWrapper.IsNullEntity) {
        // Clearing only when the list has items avoids change notifications and avoids a needless
        // Clear call.
        if (InternalList.Any()) InternalList.Clear(); // just clear an existing list, don't create one that doesn't need it
        return InternalList;
      }

      // One to many reference on a new entity always supplies empty list, no IsLoaded test
      if (EntityStateFns.IsAdded(FromWrapper.EntityState)) return InternalList;
      // A detached FromEntity returns just the current list
      if (EntityStateFns.IsDetached(FromWrapper.EntityState) && !FromWrapper.IsPendingEntity) return InternalList;
 
      // If the ER is forbidden, return the current value
      var fStrat = GetApplicableFetchStrategy(erStrategy);
      if (fStrat == FetchStrategy.CacheOnly) return InternalList;

      // If not ReloadStrategy and has already been traversed, return current value
      if (erStrategy.LoadStrategy == EntityReferenceLoadStrategy.Lazy && IsLoaded)
        return InternalList;

      // If entity is a pending entity, return the pending entity
      if (FromWrapper.IsPendingEntity) return CreateOrFindPendingEntityList(erStrategy);

      // Execute the query
      var currentList = InternalList;
      return ExecuteQuery(erStrategy, fStrat);
    }

    private RelatedEntityList<T> ExecuteQuery(EntityReferenceStrategy erStrategy, FetchStrategy fetchStrategy) {

      // Build an ad-hoc query
      var query = BuildQuery(fetchStrategy, erStrategy.MergeStrategy);

      if (FromWrapper.InternalEntityManager.UseAsyncNavigation) {

        // Is there already a pending RelatedEntityList for this one to many navigation?
        var pendingEntityList = FindPendingEntityList(erStrategy);
        if (pendingEntityList == null) {
          // If the RelatedEntityList is new, create and load a new one 
          pendingEntityList = CreatePendingEntityList(erStrategy);

          // Only go async for M:1 with feedback to caller, otherwise blocks UI
          // (Could also use an "IsEnabled" UI property to indicate the same thing.
          //  IsEnabled makes more sense than blocking a call to QueryFinished in some situations because
          //  the QueryFinished may change the list membership and this can be indicated dynamically by the UI 
          //  with IsEnabled.)
          query.ExecuteAsync(QueryCallback);
        }
        // Repeated navigation while a query is in flight returns the same pending list and starts
        // no second query.
        return pendingEntityList;
      } else {

        // The loading block wraps the adds and the IsLoaded change while results are merged into
        // the list.
        using (FromWrapper.InternalEntityManager.CreateIsLoadingBlock()) {

          var currentList = InternalList;
          var results = query.Execute().Cast<T>();

          // For M:M queries we execute the query for the related "many" entities
          // on the Cache/DS if the entities are in another container (i.e. in DataSource).
          // The parent entity owns this RelatedEntityList and may already contain related entities
          // on the Client Cache.
          // We don't want to re-add an entity onto a RelatedEntityList, so we move
          // each entity from the query to the RelatedEntityList operating as in override,
          // where the queried entities are marked as EntityState.Unchanged.
          if (Link.EntityRelation.IsManyToMany) {
            // Only many-to-many results are added here; for other relations the list is expected
            // to be filled elsewhere during the load.
            results
              .Where(e => !EntityStateFns.IsDeletedOrDetached(EntityAspect.Wrap(e).EntityState))
              .ForEach(e => AddEntity(e,true));
          }
          IsLoaded = true;
        }
        // Now we can replace the contents of the PendingEntityList
        InformPendingEntityListOfRealEntityList(InternalList);

        return InternalList;
      }
    }

    private EntityRelationQuery BuildQuery(FetchStrategy fs, MergeStrategy ms) {
      var query = new EntityRelationQuery(FromWrapper, Link);

      // Query Strategy of query must merge user intention with traversal rules
      // From Entity ER's always honor container location.
      // To entity ER's exempt from DataSourceOnly if:
      //    1) Many-to-Many, because intended entities might exist in the cache
      //    2) Queryable navigation property, because the local cache has filled the 
      //       collection in before between LoadProgress events, and it's got the correct value.
      //       We can rely on that since we refuse to load these collections ever.
      QueryStrategy qStrategy;
      if (Link.EntityRelation.IsManyToMany) {
        // Many-to-many ignores the caller's fetch strategy and always reads the datasource.
        qStrategy = QueryStrategy.DataSourceOnly.With(ms).With(QueryInversionMode.Manual);
      } else {
        qStrategy = new QueryStrategy(fs, ms).With(QueryInversionMode.Manual);
      }
      return query.With(FromWrapper.InternalEntityManager, qStrategy);
    }

    internal override void FixupReferences() {

      // If under an edit op we just completed, do whatever cascade deletes we need
      if (EntityStateFns.IsDeletedOrDetached(FromWrapper.EntityState)) {
        // If we've already cascade deleted from another EntityReference, nothing to do here
        if (Link.ShouldCascadeDeletes && EntityStateFns.IsDeleted(FromWrapper.EntityState)) return;

        // If there were no related entities, we've got nothing to do
        if (IsEmpty) return;

        // We've cleared any FK values if we marked as Detached
        // Just clear out the related entities here.
        var inverseLink = Link.GetInverse();
        // ToList takes a copy first because RemoveEntity on the inverse can change InternalList
        // while it is being enumerated.
        InternalList.ToList().ForEach(e => EntityAspect.Wrap(e).GetEntityReference(inverseLink).RemoveEntity(FromWrapper.Entity, false));
        
        // There can only be ER's on the Cache to do updates after:
        // 1) Creation of a parent entity
        // 2) An ER is fully completed
      } else {
        // If parent entity or last FK of the relation has just been inserted, update any FK's in
        // UnresolvedParentMap, which happens only during loads when the parent entity has not been
        // encountered yet
        var childListWrappers = FromWrapper.InternalEntityManager.UnresolvedParentMap.FindAndRemoveFromMap(FromWrapper.EntityKey, Link);
        // Null means that no children were waiting for this parent's key.
        if (childListWrappers == null) return;
        foreach (var childWrapper in childListWrappers) {
          AddEntity(childWrapper.Entity, true);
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
      InternalList.ToList().ForEach(e => EntityAspect.Wrap(e).GetEntityReference(inverseLink).AddEntity(FromWrapper.Entity, false));
    }

    public override void AddEntity(object entity, bool updateInverse) {
      InternalList.Add((T)entity, updateInverse);
    }

    public override void RemoveEntity(object entity, bool updateInverse) {
      InternalList.Remove((T)entity, updateInverse);
    }

    internal override void Clear() {
      base.Clear();
      _listValue = null;
    }

    #region Pending Entity List

    private RelatedEntityList<T> CreateOrFindPendingEntityList(EntityReferenceStrategy strategy) {
      var pendingEntityList = FindPendingEntityList(strategy);
      return (pendingEntityList == null) ? CreatePendingEntityList(strategy) : pendingEntityList;
    }

    private RelatedEntityList<T> FindPendingEntityList(EntityReferenceStrategy strategy) {
      var item = PendingEntityMap.FindByLink(FromWrapper, Link);
      if (item != null) {
        // The stored pending list becomes this reference's own list, so the later result lands in
        // the same object.
        _listValue = (RelatedEntityList<T>)item.PendingEntityList;
        return _listValue;
      }

      return null;
    }

    private RelatedEntityList<T> CreatePendingEntityList(EntityReferenceStrategy strategy) {

      // The reference's own list is flagged and registered as pending; no separate list is
      // created.
      InternalList.IsPendingEntityList = true;
      PendingEntityMap.Add(FromWrapper, Link, strategy, InternalList);
      return InternalList;
    }

    private void InformPendingEntityListOfRealEntityList(RelatedEntityList<T> realEntityList) {

      var item = PendingEntityMap.FindByLink(FromWrapper, Link);
      if (item == null) return;
      var pendingList = (RelatedEntityList<T>)item.PendingEntityList;
      // The entry is removed before notifying, so an event handler that navigates again starts a
      // new lookup instead of reusing the old entry.
      PendingEntityMap.Remove(item);
      pendingList.OnPendingEntityListResolved(realEntityList);

      string propertyName = item.FromWrapper.GetEntityReference(item.Link).PropertyName;
      item.FromWrapper.FirePropertyChanged(new PropertyChangedEventArgs(propertyName));
    }
    #endregion

    //////////////////////////////////
    // Async query extriactor
    //////////////////////////////////

    private void QueryCallback(EntityQueryOperation op) {
      var entities = op.Results.Cast<T>();

      using (FromWrapper.InternalEntityManager.CreateIsLoadingBlock()) {
        // AddEntity with inverse update true also sets each child's back-reference to this entity.
        entities.ForEach(e => AddEntity(e,true));
        IsLoaded = true;
      }
      // Now we can replace the contents of the PendingEntityList
      InformPendingEntityListOfRealEntityList(InternalList);
    }

    //////////////////////////////////////////////////
    /// Properties
    //////////////////////////////////////////////////

    internal override bool IsEmpty {
      // IsEmpty does not use InternalList, so asking whether the list is empty never creates one.
      get { return _listValue == null || !_listValue.Any(); }
    }

    internal override IList Values {
      get { return InternalList; }
    }

    internal override object Value {
      get { return InternalList; }
    }

    internal RelatedEntityList<T> InternalList {
      get {
        if (_listValue == null) {
          // The list is created on first use, and the same instance is returned until Clear or
          // SetInternalList replaces it.
          _listValue = new RelatedEntityList<T>(new List<T>(), this);
        }
        return _listValue;
      }
    }

    internal void SetInternalList(object value) {
      _listValue = (RelatedEntityList<T>)value;
    }
  }
}
