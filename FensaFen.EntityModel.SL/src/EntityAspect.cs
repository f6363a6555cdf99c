using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections;
using FensaFen.Core;
using FensaFen.Validation;
using System.Linq;
using System.Linq.Expressions;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Represents the additional information that the framework uses to track the state or
  /// behavior of an Entity.
  /// </summary>
  public class EntityAspect : IRevertibleChangeTracking, INotifyPropertyChanged {

    /// <summary>
    /// Creates an instance of EntityAspect.  EntityAspects should generally be created via an 
    /// explict call to the <see cref="FensaFen.EntityModel.EntityAspect.EntityAspect"/> constructor. 
    /// Note also that there can not be more than one entity aspect per entity, an error will occur if 
    /// more than one is detected.
    /// </summary>
    public EntityAspect(EntityWrapper wrapper) {
      // The aspect keeps no state of its own; members forward to this wrapper.
      Wrapper = wrapper;
    }

    /// <summary>
    /// Raised when a pending entity of the underlying wrapper is resolved.
    /// </summary>
    public event EventHandler<PendingEntityResolvedEventArgs> PendingEntityResolved {
      add {
        Wrapper.PendingEntityResolved += value;
      }
      remove {
        Wrapper.PendingEntityResolved -= value;
      }
    }

    /// <summary>
    /// The <see cref="FensaFen.EntityModel.EntityWrapper" /> associated with
    /// this EntityAspect.
    /// </summary>
    public EntityWrapper Wrapper { get; private set; }

    /// <summary>
    /// The entity associated with this aspect.
    /// </summary>
    public Object Entity {
      get {
        return Wrapper.Entity;

      }
    }

    /// <summary>
    /// The <see cref="EntityManager" /> associated with this aspect.  
    /// </summary>
    public EntityManager EntityManager {
      get {
        // A detached entity reports no manager, even if the wrapper still refers to one.
        if (EntityStateFns.IsDetached(this.Wrapper.EntityState)) {
          return null;
        }
        return Wrapper.EntityManager;
      }
    }

    /// <summary>
    /// The <see cref="EntityState" /> of this aspect.
    /// </summary>
    public EntityState EntityState {
      get {
        return Wrapper.EntityState;
      }
    }

    /// <summary>
    /// The <see cref="EntityGroup" /> of this aspect.
    /// </summary>
    public EntityGroup EntityGroup {
      get {
        return Wrapper.EntityGroup;
      }
    }

    /// <summary>
    /// The Name of the EntityGroup that owns this aspect. Multiple 
    /// EntityGroups may share the same entity set name and when this can occur
    /// then the EntitySetName should be assigned when the entity is 
    /// created. By default this is the simple name of the entity type.
    /// </summary>
    public string EntitySetName {
      get {
        return Wrapper.EntitySetName;
      }
      set {
        Wrapper.EntitySetName = value;
      }
    }

    /// <summary>
    /// The GroupEntityKey for this aspect. This is a composite key
    /// composed of three parts.  The EntityGroup name, the EntityType.FullName of the Entity
    /// and a EntityKey, which consists of a list of the primary key values for the EntityGroup.
    /// </summary>

    public EntityKey EntityKey {
      get {
        return Wrapper.EntityKey;
      }
    }

    /// <summary>
    /// The <see cref="EntityMetadata" /> for this Entity type.
    /// </summary>
    public EntityMetadata EntityMetadata {
      get {
        return Wrapper.EntityMetadata;
      }
    }

    /// <summary>
    /// Provides access to the <see cref="FensaFen.Validation.VerifierEngine" /> for the entity.
    /// </summary>
    public VerifierEngine VerifierEngine {
      get {
        return Wrapper.VerifierEngine;
      }
    }

    /// <summary>
    /// The validation errors of the entity.
    /// </summary>
    public ICollection<VerifierResult> ValidationErrors {
      get {
        return Wrapper.ValidationErrors;
      }
    }
    /// <summary>
    /// Deletes the entity from the manager at first call to <b>EntityManager.SaveChanges()</b>
    /// If the entity has been newly attached then it will just be removed. If the entity
    /// has been saved or loaded from the server then it will be marked for deletion and the
    /// server will attempt to delete it at the next call to <b>EntityManager.SaveChanges()</b>
    ///
    /// <para>After a successful save the entity will be discarded and have <see cref="EntityState" />
    /// set to Detached. If the delete fails the entity will remain marked for deletion
    /// and will again attempt to be deleted on the next call to SaveChanges.</para>
    /// </summary>
    public void Delete() {
      Wrapper.Delete();
    }

    /// <summary>
    /// Used to force a Notify property changed to occur on the property.
    /// </summary>
    /// <param name="e"></param>
    public void ForcePropertyChanged(PropertyChangedEventArgs e) {
        Wrapper.ForcePropertyChanged(e);
    }

    /// <summary>
    /// Returns the <see cref="EntityProperty">EntityProperty</see> that corresponds to the specified property name.
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public EntityProperty GetProperty(string propertyName) {
      return Wrapper.GetProperty(propertyName);
    }

    /// <summary>
    /// Returns the <see cref="DataEntityProperty">DataEntityProperty</see> that corresponds to the specified property name.
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public DataEntityProperty GetDataProperty(string propertyName) {
      return Wrapper.GetDataProperty(propertyName);
    }

    /// <summary>
    /// Returns the <see cref="NavigationEntityProperty">NavigationEntityProperty</see> that corresponds to the specified property name.
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public NavigationEntityProperty GetNavigationProperty(string propertyName) {
      return Wrapper.GetNavigationProperty(propertyName);
    }

    /// <summary>
    /// Commits all the changes made to this entity. EntityState becomes 
    /// <see cref="EntityState.Unmodified" /> and the changes can no 
    /// longer be reversed via <see cref="RejectChanges" />.
    /// </summary>
    public void AcceptChanges() {
      Wrapper.AcceptChanges();
    }

    /// <summary>
    /// A read-only value indicating whether this entity has been changed since it
    /// was last loaded or <see cref="AcceptChanges" /> was called.
    /// </summary>
    public Boolean IsChanged {
      get {
        return this.Wrapper.HasChanges();
      }
    }

    /// <summary>
    /// Rolls back all changes made to this entity since it was last loaded or
    /// since <see cref="AcceptChanges" /> was called.
    /// To roll changes back to a particular point, use 
    /// <see cref="EntityManager.BeginEntityChanges" /> and 
    /// <see cref="EntityManager.RollbackEntityChanges" />."/>
    /// </summary>
    public void RejectChanges() {
      Wrapper.RejectChanges();
    }

    /// <summary>
    /// A read-only value indicating whether this entity has been changed since it
    /// was last loaded or <see cref="AcceptChanges" /> was called.
    /// </summary>
    /// <returns></returns>
    public Boolean HasChanges() {
      return Wrapper.HasChanges();
    }

    /// <summary>
    /// Marks a EntityState.Detached entity as added. It then can be used to create new entities
    /// on a server when SaveChanges is called.
    /// </summary>
    public void SetAdded() {
      Wrapper.SetAdded();
    }

    /// <summary>
    /// If EntityState is unchanged this method marks the entity as modified.
    /// </summary>
    public void SetModified() {
      Wrapper.SetModified();
    }


    /// <summary>
    /// Indicates whether this entity is one of the special null entities returned via calls to the
    /// <see cref="EntityManager.FindEntityByKey"/>.  If this is the case then no information is available
    /// about this entity except this special flag whose sole purpose is to record the fact that a particular
    /// <see cref="EntityKey"/> requested via a call to FindEntityByKey that returns no results.
    /// <para>This prevents repeatedly going to the server to look for a non-existent item.
    /// There is a special <see cref="QueryStrategy"/> that can also be specified to ignore these flags
    /// and always go to the server.
    ///</para>
    /// </summary>
    public Boolean IsNullEntity {
      get { return Wrapper.IsNullEntity; }
    }

    /// <summary>
    /// Returns true if the entity was the target of a navigation query that returned no results.
    /// In this case one of these "pending" entities is created and attached to the parent entity
    /// as an optimization for subsequent requests.
    /// </summary>
    public Boolean IsPendingEntity {
      get { return Wrapper.IsPendingEntity; }
    }


    /// <summary>
    /// Returns true if the entity was the target of a navigation query that returned no results
    /// as well as in certain special cases where queries are optimized to prevent repeated
    /// queries for a non-existent entity.
    /// </summary>
    public Boolean IsNullOrPendingEntity {
      get { return Wrapper.IsNullOrPendingEntity; }
    }

    /// <summary>
    /// Adds the entity to its <see cref="EntityManager" />, or to the default manager if it has none.
    /// </summary>
    public void AddToManager() {
      // An entity with no manager is added to the default manager.
      var em = Wrapper.EntityManager ?? EntityManager.DefaultManager;
      em.AddEntityWrapper(Wrapper);
    }

    /// <summary>
    ///  Removes an entity from its <see cref="EntityManager" />. If the entity has been saved or loaded from
    /// the database then it will be marked for deletion. If the entity is newly created the entity will just
    /// be removed.
    /// </summary>
    public void RemoveFromManager() {
      // With no manager this is a no-op.
      if (Wrapper.EntityManager != null) {
        Wrapper.EntityManager.RemoveEntity(Wrapper.Entity);
      }
    }

    /// <summary>
    ///  Removes an entity from its <see cref="EntityManager" />. If the entity has been saved or loaded from
    /// the database then it will be marked for deletion. If the entity is newly created the entity will just
    /// be removed.
    /// </summary>
    public void RemoveFromManager(Boolean clearQueryCache) {
      if (Wrapper.EntityManager != null) {
        Wrapper.EntityManager.RemoveEntity(Wrapper, clearQueryCache);
      }
    }

    /// <summary>
    /// Searches for entities related to the entity this aspect represents via a specified relation link.
    /// Note that only navigation properties that are either a <see cref="NavigationType.ManyToMany" /> relationship
    /// or that have an underlying foreign key will be returned by this method.
    /// </summary>
    /// <param name="relationLink">The name of the relation link to use when fetching the related entities.  This will match against the
    /// <see cref="NavigationEntityProperty.RelationLink" />, <see cref="NavigationEntityProperty.InvRelationLink" />
    /// or <see cref="NavigationEntityProperty.Name" /> of a <see cref="NavigationEntityProperty" />.
    /// </param>
    /// <param name="includeDeleted">Whether to include deleted entities.  Defaults to resolving results against detached entities.</param>
    /// <returns>An IEnumerable containing the related entities found.</returns>
    public IEnumerable<object> FindRelatedEntities(EntityRelationLink relationLink, Boolean includeDeleted) {
      return Wrapper.FindRelatedWrappers(relationLink, includeDeleted).Select(w => w.Entity);
    }

    /// <summary>
    /// This method is a special case of a more general method <see cref="GetRelatedEntities (EntityRelationLink, QueryStrategy)" />.
    /// It will return only cached results unless a navigation property associated with a single 
    /// <see cref="EntityRelation" /> results in a cache miss.
    ///  If a <see cref="NavigationEntityProperty" /> is associated with multiple
    /// relations then all queries, even cached ones, will go back to the server.
    /// <para>Special "pending" entities may also be constructed in this process to  prevent repeatedly going
    /// to the server when a query for a particular item results in null. Pending entities are used only when the
    /// cardinality of a relationship is known to be 1.
    ///  </para>
    /// </summary>
    /// <param name="relationLink">
    /// The name of the relation link to use when fetching the related entities.  If <code>navProperty</code> is
    /// part of a single relation then this parameter is optional. If <code>navProperty</code>
    /// is part of multiple relations then this param is required to specify which relation to through which to
    /// fetch the related entities.
    /// </param>
    /// <returns>An IEnumerable containing the related entities found.</returns>
    public object GetRelatedEntity(EntityRelationLink relationLink) {
      return GetRelatedEntity(relationLink, (QueryStrategy)null);
    }

    /// <summary>
    /// This method is a special case of a more general method <see cref="GetRelatedEntities{T}(EntityRelationLink, QueryStrategy)" />.
    /// It will return only cached results unless a navigation property associated with a single 
    /// <see cref="EntityRelation" /> results in a cache miss.
    ///  If a <see cref="NavigationEntityProperty" /> is associated with multiple
    /// relations then all queries, even cached ones, will go back to the server.
    /// <para>Special "pending" entities may also be constructed in this process to  prevent repeatedly going
    /// to the server when a query for a particular item results in null. Pending entities are used only when the
    /// cardinality of a relationship is known to be 1.
    ///  </para>
    /// </summary>
    /// <typeparam name="T">The expected return type of this method.</typeparam>
    /// <param name="relationLink">
    /// The name of the relation link to use when fetching the related entities.  If <code>navProperty</code> is
    /// part of a single relation then this parameter is optional. If <code>navProperty</code>
    /// is part of multiple relations then this param is required to specify which relation to through which to
    /// fetch the related entities.
    /// </param>
    /// <returns>An ObjectQuery typed to the target type of the <code>relation</code></returns>
    public T GetRelatedEntity<T>(EntityRelationLink relationLink) where T : class {
      return GetRelatedEntity<T>(relationLink, (QueryStrategy)null);
    }

    /// <summary>
    /// Returns the entity to which this aspect is related via the specified relation link,
    /// typed to <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">The expected return type of this method.</typeparam>
    /// <param name="relationLink">The relation link to use when fetching the related entity.</param>
    /// <param name="strategy">The query strategy to use when fetching this result.</param>
    /// <returns>The related entity.</returns>
    public T GetRelatedEntity<T>(EntityRelationLink relationLink, QueryStrategy strategy) where T : class {
      // The type is checked before the query runs, so a mismatched T throws ArgumentException and
      // no fetch is made.
      if (!typeof(T).IsAssignableFrom(relationLink.ToRole.EntityType)) {
        throw new ArgumentException("relationLink.ToType does not match return type");
      }
      return (T)GetRelatedEntity(relationLink, strategy);
    }

    /// <summary>
    /// Get a <see cref="EntityQuery" /> that will return the entities to which this aspect is related
    /// based on the relationship information for the <see cref="NavigationEntityProperty" /> used to
    /// create it.
    /// </summary>
    /// <param name="relationLink">
    /// The name of the relation link to use when fetching the related entities.  If <code>navProperty</code> is
    /// part of a single relation then this parameter is optional. If <code>navProperty</code>
    /// is part of multiple relations then this param is required to specify which relation to through which to
    /// fetch the related entities.
    /// </param>
    /// <param name="strategy">The query strategy to use when fetching these results.</param> 
    /// <returns>An ObjectQuery typed to the target type of the <code>relationName</code></returns>
    public Object GetRelatedEntity(EntityRelationLink relationLink, QueryStrategy strategy) {
      var relationQuery = new EntityRelationQuery(Wrapper.Entity, relationLink);
      // Only the first result is returned; an empty result gives the manager's null entity rather
      // than null.
      return relationQuery.With(Wrapper.EntityManager, strategy).FirstOrNullEntity();
    }

    /// <summary>
    /// Searches for entities related to the entity this aspect represents via a specified relation link.
    /// The search will take place either on the local <see cref="EntityCache"/> or the server depending on the Fetch
    /// strategy.  Note that only navigation properties that are either a <see cref="NavigationType.ManyToMany" /> relationship
    /// or that have an underlying foreign key will be returned by this method.
    /// </summary>
    /// <param name="relationLink">
    /// The name of the relation link to use when fetching the related entities.  If <code>navProperty</code> is
    /// part of a single relation then this parameter is optional. If <code>navProperty</code>
    /// is part of multiple relations then this param is required to specify which relation to through which to
    /// fetch the related entities.
    /// </param>
    /// <returns>An IEnumerable containing the related entities found.</returns>
    public IEnumerable GetRelatedEntities(EntityRelationLink relationLink) {
      return GetRelatedEntities(relationLink, (QueryStrategy)null);
    }

    /// <summary>
    /// Searches for entities related to the entity this aspect represents via a specified relation link.
    /// The search will take place either on the local <see cref="EntityCache"/> or the server depending on the Fetch
    /// strategy. Note that only navigation properties that are either a <see cref="NavigationType.ManyToMany" /> relationship
    /// or that have an underlying foreign key will be returned by this method.
    /// </summary>
    /// <typeparam name="T">The expected return type of this method.</typeparam>
    /// <param name="relationLink">
    /// The name of the relation link to use when fetching the related entities.  If <code>navProperty</code> is
    /// part of a single relation then this parameter is optional. If <code>navProperty</code>
    /// is part of multiple relations then this param is required to specify which relation to through which to
    /// fetch the related entities.
    /// </param>
    /// <returns>An ObjectQuery typed to the target type of the <code>relation</code></returns>
    public IEnumerable<T> GetRelatedEntities<T>(EntityRelationLink relationLink) where T : class {
      return GetRelatedEntities<T>(relationLink, (QueryStrategy)null);
    }


    /// <summary>
    /// Searches for entities related to the entity this aspect represents via a specified relation link.
    /// The search will take place either on the local <see cref="EntityCache"/> or the server depending on the Fetch
    /// strategy. Note that only navigation properties that are either a <see cref="NavigationType.ManyToMany" /> relationship
    /// or that have an underlying foreign key will be returned by this method.
    /// 
    /// </summary>
    /// <typeparam name="T">The expected return type of this method.</typeparam>
    /// <param name="relationLink">
    /// The name of the relation link to use when fetching the related entities.  If <code>navProperty</code> is
    /// part of a single relation then this parameter is optional. If <code>navProperty</code>
    /// is part of multiple relations then this param is required to specify which relation to through which to
    /// fetch the related entities.
    /// </param>
    /// <param name="strategy">The query strategy to use when fetching these results.</param> 
    /// <returns>An ObjectQuery typed to the target type of the <code>relation</code></returns>
    public IEnumerable<T> GetRelatedEntities<T>(EntityRelationLink relationLink, QueryStrategy strategy) where T : class {
      // Cast throws InvalidCastException on enumeration if a result is not a T.
      return GetRelatedEntities(relationLink, strategy).Cast<T>();
    }

    /// <summary>
    /// Get a <see cref="EntityQuery" /> that will return the entities to which this aspect is related
    /// based on the relationship information for the <see cref="NavigationEntityProperty" /> used to
    /// create it.
    /// </summary>
    /// <param name="relationLink">
    /// The name of the relation link to use when fetching the related entities.  If <code>navProperty</code> is
    /// part of a single relation then this parameter is optional. If <code>navProperty</code>
    /// is part of multiple relations then this param is required to specify which relation to through which to
    /// fetch the related entities.
    /// </param>
    /// <param name="strategy">The query strategy to use when fetching these results.</param> 
    /// <returns>An IEnumerable typed to the target type of the <code>relation</code></returns>
    public IEnumerable GetRelatedEntities(EntityRelationLink relationLink, QueryStrategy strategy) {
      var query = new EntityRelationQuery(Wrapper.Entity, relationLink);
      return query.With(Wrapper.EntityManager, strategy).Execute();

    }

    #region INotifyPropertyChanged implementation

    /// <summary>
    /// Raised when a property of this aspect changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged {
      add {

        // The aspect subscribes to the wrapper only when its first handler is added, so idle
        // aspects add no wrapper handlers.
        if (_propertyChangedEventHandler == null) {
          if (_wrapperPropertyChangedHandler == null) {
            // One delegate is cached and reused, so it can later be removed from the wrapper with
            // the same reference.
            _wrapperPropertyChangedHandler = (o, args) => OnPropertyChanged(args);
          }
          Wrapper.EntityAspectPropertyChanged += _wrapperPropertyChangedHandler;
        }
        _propertyChangedEventHandler += value;
      }
      remove {
        _propertyChangedEventHandler -= value;
        // When the last handler is removed, the aspect unsubscribes from the wrapper and is no
        // longer kept alive by it.
        if (_propertyChangedEventHandler == null && _wrapperPropertyChangedHandler != null) {
          Wrapper.EntityAspectPropertyChanged -= _wrapperPropertyChangedHandler;
        }
      }
    }

    private event PropertyChangedEventHandler _propertyChangedEventHandler;

    private EventHandler<PropertyChangedEventArgs> _wrapperPropertyChangedHandler;

    private void OnPropertyChanged(PropertyChangedEventArgs args) {
      if (_propertyChangedEventHandler == null) return;
      _propertyChangedEventHandler(this, args);
    }

    #endregion

    #region Deprecated IRevertible methods

    /// <summary>
    /// Gets the value of a particular EntityProperty.
    /// </summary>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    public Object GetValue(String propertyName) {
      // GetProperty must find the name; an unknown name fails here.
      return GetProperty(propertyName).GetValue(Entity);
    }

    public Object GetValue(String propertyName, EntityVersion version) {
      var property = GetDataProperty(propertyName);
      return Wrapper.GetValue(property, version);
    }

    public object GetValue(EntityProperty entityProperty) {
      return Wrapper.GetValue(entityProperty);
    }

    public object GetValue(DataEntityProperty dataEntityProperty, EntityVersion version = EntityVersion.Default) {
      return Wrapper.GetValue(dataEntityProperty, version);
    }


    /// <summary>
    /// Sets the value of a particular EntityProperty.
    /// </summary>
    /// <param name="propertyName"></param>
    /// <param name="value">the new value</param>
    public void SetValue(String propertyName, Object value) {
      // This sets the value through the property directly; change tracking depends on that
      // property's setter.
      GetProperty(propertyName).SetValue(Entity, value);
    }

    public void SetValue(EntityProperty entityProperty, object value) {
      entityProperty.SetValue(Entity, value);
    }


    #endregion


  }
}
