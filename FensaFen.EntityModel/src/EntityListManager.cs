using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using FensaFen.Core;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Manages one or more lists of entities and keeps them synchronized with the
  /// contents of an <see cref="EntityManager"/>.
  /// </summary>
  /// <typeparam name="T">The source entity type.</typeparam>
  /// <remarks>
  /// Each managed list contains the entities, of the specified type, present in the
  /// <see cref="EntityManager"/> that satisfy the associated <see cref="Filter">filter</see>.
  /// 
  /// <para>
  /// The manager subscribes to events describing changes made to the EntityManager 
  /// and then adjusts the contents of its lists accordingly (e.g. adding or removing entities).
  /// </para>
  /// 
  /// <para>It may be safely disposed after use, but need not be.</para>
  /// </remarks>
  public class EntityListManager<T> : IListManager, IDisposable where T : class {
    /// <summary>
    /// Null means every property change on an included entity is checked against the filter; a
    /// non-null array limits the check to those properties.
    /// </summary>
    private EntityProperty[] _filterProperties;
    private PropertyChangedWeakEventHandler<EntityListManager<T>> _weakPropertyChangedHandler;
    private System.EventHandler<EntityChangedEventArgs> _weakEntityChangedHandler;
    private System.EventHandler<EntityPropertyChangedEventArgs> _weakEntityPropertyChangedHandler;
    /// <summary>
    /// One group per concrete type assignable to T, so events for subtypes also reach the lists.
    /// </summary>
    List<EntityGroup> _entityGroups = new List<EntityGroup>();
    /// <summary>
    /// Scratch buffer for Lists: dead references are collected during iteration and removed
    /// afterwards, because removing them from _listOfWeakLists while enumerating it would throw.
    /// </summary>
    List<WeakReference> _expiredWeakRefs = new List<WeakReference>();

    /// <summary>
    /// Constructor of an EntityListManager.
    /// </summary>
    /// <param name="entityManager">The <see cref="EntityManager"/> to query.</param>
    /// <param name="filter">Predicate selecting which new entities to make part of the list.</param>
    /// <param name="filterProperties">
    /// Property(s) to watch for changes to existing entities that may cause them to be added to
    /// the list. Only needed if filter is predicated on something other than the base state of
    /// the entity (e.g. OrderDate != null).
    /// </param>
    public EntityListManager(EntityManager entityManager, Predicate<T> filter, EntityProperty[] filterProperties)
      : this(entityManager, filter, filterProperties, null, false) {
    }

    /// <summary>
    /// Constructor of an EntityListManager.
    /// </summary>
    /// <param name="entityManager">The <see cref="EntityManager"/> to query.</param>
    /// <param name="filter">Predicate selecting which new entities to make part of the list.</param>
    /// <param name="filterProperties">
    /// Property(s) to watch for changes to existing entities that may cause them to be added to
    /// the list. Only needed if filter is predicated on something other than the base state of
    /// the entity (e.g. OrderDate != null).
    /// </param>
    /// <param name="list">Optional list to be managed.</param>
    /// <param name="shouldRefresh">Whether the list should be filled immediately.</param>
    public EntityListManager(EntityManager entityManager, Predicate<T> filter, EntityProperty[] filterProperties, IList list, bool shouldRefresh) {
      if (entityManager == null) {
        throw new ArgumentNullException("entityManager");
      }
      if (filter == null) {
        throw new ArgumentNullException("filter");
      }

      EntityManager = entityManager;
      Filter = filter;
      FilterProperties = filterProperties;
      // Deleted and Detached entities are left out by default; the flags are tested with a bitwise
      // AND in AcceptItem.
      IncludedEntityStates = EntityState.Unchanged | EntityState.Added | EntityState.Modified;
      // Groups must be extracted before RegisterForEvents, which subscribes to each group in
      // _entityGroups.
      ExtractEntityGroups();
      RegisterForEvents();

      if (list != null) {
        var listItemType = ReflectionFns.GetListItemType(list);
        // Rejects a list whose item type cannot hold a T (T or a base of it); otherwise adding the
        // entities in ApplyToList and the handlers would fail later.
        if (!listItemType.IsAssignableFrom(typeof(T))) {
          throw new ArgumentException("List item type must match the generic EntityListManager type");
        }
        ManageList(list, shouldRefresh);
      }
    }

    /// <summary>
    /// <see cref="EntityState"/>s that will be included in the list.
    /// </summary>
    /// <remarks>Default is Unchanged | Added | Modified</remarks>
    public EntityState IncludedEntityStates { 
      get; set; 
    }

    /// <summary>
    /// Lists are held through WeakReference, so managing a list does not keep it alive. Adding a
    /// list that is already managed is a no-op apart from the optional refresh.
    /// </summary>
    public void ManageList(IList list, bool shouldRefresh) {
      if (!ContainsList(list)) {
        var weakRef = new WeakReference(list);
        _listOfWeakLists.Add(weakRef);
      }
      if (shouldRefresh) {
        ApplyToList(list);
      }
    }
    private bool AnyLists {
      get { return _listOfWeakLists.Any(); }
    }

    public void UnmanageList(IList list) {
      // Iterates over a copy because matching entries are removed from _listOfWeakLists inside the
      // loop.
      foreach (var weakRef in _listOfWeakLists.ToList()) {
        var otherList = (IList)weakRef.Target;
        // Reference equality, so a different list with equal contents is not unmanaged.
        if (otherList != null && ReferenceEquals(otherList, list)) {
          _listOfWeakLists.Remove(weakRef);
          var hasListManager = list as IHasListManager;
          if (hasListManager != null) {
            hasListManager.ListManager = null;
          }
        }
      }
    }

    public bool ContainsList(IList list) {
      // Goes through Lists, which also prunes collected references as a side effect.
      return Lists.Contains(list);
    }

    public void RefreshList(IList list) {
      if (!ContainsList(list)) {
        throw new FensaFenException("You can only call RefreshList on lists that are already managed");
      }
      ApplyToList(list);
    }
    public void RefreshAllLists() {
      Lists.ForEach(list => ApplyToList(list));
    }

    /// <summary>
    /// <see cref="EntityManager"/> being queried to build the list
    /// </summary>
    /// <remarks>Readonly. Must be supplied in constructor.</remarks>
    public EntityManager EntityManager { get; private set; }

    /// <summary>
    /// Predicate used to determine whether a specific entity matches
    /// the list's criteria.
    /// </summary>
    public Predicate<T> Filter { get; set; }

    /// <summary>
    /// Property(s) to watch for changes on existing entities that may 
    /// cause them to be added to the list.  Only needed if filter is
    /// predicated on something other than the base state of the entity
    /// (e.g. OrderDate != null).
    /// </summary>
    public EntityProperty[] FilterProperties {
      get { return _filterProperties; }
      set {
        if (_filterProperties == value) {
          return;
        }
        _filterProperties = value;
      }
    }
    private void ExtractEntityGroups() {
      // Includes T itself even when the reflection scan does not return it; abstract types are
      // dropped below because they have no group of their own.
      IList<Type> types = ReflectionFns.GetTypesImplementing(typeof(T), CompositionHost.Instance.ProbeAssemblies);
      if (!types.Contains(typeof(T))) {
        types = new List<Type>(types);
        types.Add(typeof(T));
      }
      var entityGroups = types.Where(t => !t.IsAbstract).Select(t => EntityManager.GetEntityGroup(t));
      _entityGroups.AddRange(entityGroups);
    }

    #region Create Methods
    private void ApplyToList(IList list) {
      // The list is rebuilt from the local cache, not merged. Items already in the list get
      // another property-changed subscription from AddItem without the old one being removed
      // first.
      list.Clear();
      _entityGroups
        .SelectMany(dt => dt.LocalWrappers)
        .Where(w => AcceptItem(w))
        .ForEach(w => AddItem(list, (T)w.Entity));
    }
    #endregion

    #region Register
    private void RegisterForEvents() {
      EntityManager.Cleared += EntityManagerClearedHandler;
      _weakEntityChangedHandler = EventHandlerUtils.MakeWeak<EntityChangedEventArgs>(EntityChangedHandler, null);
      _weakEntityPropertyChangedHandler = EventHandlerUtils.MakeWeak<EntityPropertyChangedEventArgs>(EntityPropertyChangedHandler, null);
      RegisterForEntityGroupEvents();
    }
    private void RegisterForEntityGroupEvents() {
      foreach (var dt in _entityGroups) {
        dt.EntityChanged += _weakEntityChangedHandler;
        dt.EntityPropertyChanged += _weakEntityPropertyChangedHandler;
      }
    }
    private void UnregisterForEntityGroupEvents() {
      foreach (var dt in _entityGroups) {
        if (_weakEntityPropertyChangedHandler != null) {
          dt.EntityPropertyChanged -= _weakEntityPropertyChangedHandler;
        }
        if (_weakEntityChangedHandler != null) {
          dt.EntityChanged -= _weakEntityChangedHandler;
        }
      }
    }

    #endregion

    #region Event Handlers

    private void EntityManagerClearedHandler(object sender, EntityManagerClearedEventArgs e) {
      foreach (var list in Lists) {
        // Unhooks each entity's property handler before clearing; otherwise those entities would
        // keep calling back into this manager.
        list.Cast<T>().ForEach(item => RemovePropertyChangedHandler(item));
        list.Clear();
      }
      UnregisterForEntityGroupEvents();
      // The cache hands out new group objects after a clear, so the old subscriptions are dropped
      // and the same entity types are looked up again and resubscribed.
      _entityGroups = _entityGroups.Select(g => EntityManager.GetEntityGroup(g.EntityType)).ToList();
      RegisterForEntityGroupEvents();
    }
    private bool AcceptItem(EntityAspect aspect) {
      // Both the state and the filter must pass. A state of zero never matches.
      return ((aspect.EntityState & IncludedEntityStates) > 0) && Filter((T)aspect.Entity);
    }

    internal void EntityChangedHandler(object sender, EntityChangedEventArgs args) {
      // Skips all work once every managed list has been collected or unmanaged.
      if (!AnyLists) {
        return;
      }
      EntityAction action = args.Action;
      var aspect = args.EntityAspect;
      var entity = (T)args.Entity;
      // Action is a flag set. A plain Add appends without a duplicate check; an Add combined with
      // other flags checks Contains first, so an entity already in the list is not added again.
      if ((action & EntityAction.Add) > 0) {
        if (!AcceptItem(aspect)) {
          return;
        }
        if (action == EntityAction.Add) {
          ProcessItem(entity, AddItem);
        } else {
          ProcessItem(entity, AddItemIfNew);
        }
      } else if ((action & EntityAction.ChangeCurrentAndOriginal) > 0) {
        if (!AcceptItem(aspect)) {
          return;
        }
        ProcessItem(entity, AddItemIfNew);
      } else if ((action & EntityAction.Rollback) > 0) {
        // A rolled-back entity that ended up Detached is never re-added. Removal of entities that
        // no longer match happens only in PropertyChangedHandler.
        if (aspect.EntityState == EntityState.Detached) {
          return;
        }
        if (!AcceptItem(aspect)) {
          return;
        }
        ProcessItem(entity, AddItemIfNew);
      }
    }
    internal void EntityPropertyChangedHandler(object sender, EntityPropertyChangedEventArgs args) {
      if (!AnyLists) {
        return;
      }
      if (args.EntityAspect.EntityState == EntityState.Detached) {
        return;
      }
      // When filter properties are given, changes to other properties cannot bring an entity into
      // the list.
      if (_filterProperties != null && !_filterProperties.Contains(args.Property)) {
        return;
      }
      var entity = (T)args.Entity;
      // Would we take it now?
      if (AcceptItem(args.EntityAspect)) {
        ProcessItem(entity, AddItemIfNew);
      }
    }

    /// <summary>
    /// Every entity added to a list is subscribed for its own property changes, so a later change
    /// that fails the filter removes it again.
    /// </summary>
    private void AddItem(IList list, T entity) {
      list.Add(entity);
      AddPropertyChangedHandler(entity);
    }

    private void AddItemIfNew(IList list, T entity) {
      if (!list.Contains(entity)) {
        AddItem(list, entity);
      }
    }

    private void RemoveItem(IList list, T entity) {
      list.Remove(entity);
      RemovePropertyChangedHandler(entity);
    }
    #endregion

    #region ProcessItem
    delegate void ProcessItemDelegate(IList list, T entity);

    /// <summary>
    /// Applies the same action to every live managed list.
    /// </summary>
    private void ProcessItem(T entity, ProcessItemDelegate processDelegate) {
      Lists.ForEach(l => processDelegate(l, entity));
    }
    #endregion

    #region ListManagement
    /// <summary>
    /// Lazy iterator: collected references are pruned only after the enumeration runs to the end.
    /// An enumeration that stops early leaves them in place until the next full pass.
    /// </summary>
    private IEnumerable<IList> Lists {
      get {
        foreach (var weakRef in _listOfWeakLists) {
          var list = (IList)weakRef.Target;
          if (list == null) {
            _expiredWeakRefs.Add(weakRef);
            continue;
          }
          yield return list;
        }
        if (_expiredWeakRefs.Count > 0) {
          foreach (var expiredWeakRef in _expiredWeakRefs) {
            _listOfWeakLists.Remove(expiredWeakRef);
          }
          _expiredWeakRefs.Clear();
        }
      }
    }
    private List<WeakReference> _listOfWeakLists = new List<WeakReference>();
    #endregion

    #region Entity PropertyChanged weak handler management
    private void AddPropertyChangedHandler(T entity) {
      // One shared weak handler is used for every entity, so the -= in
      // RemovePropertyChangedHandler matches the same delegate instance.
      if (_weakPropertyChangedHandler == null) {
        _weakPropertyChangedHandler =
          new PropertyChangedWeakEventHandler<EntityListManager<T>>(PropertyChangedHandler, null);
      }
      var aspect = EntityAspect.Wrap(entity);
      aspect.EntityPropertyChanged += _weakPropertyChangedHandler;
    }

    private void RemovePropertyChangedHandler(T entity) {
      var aspect = EntityAspect.Wrap(entity);
      aspect.EntityPropertyChanged -= _weakPropertyChangedHandler;
    }

    /// <summary>
    /// Only removes items. An entity that passes the filter again comes back through
    /// EntityPropertyChangedHandler.
    /// </summary>
    internal void PropertyChangedHandler(object sender, System.ComponentModel.PropertyChangedEventArgs args) {
      var entity = sender as T;
      if (entity == null) {
        return;
      }
      var aspect = EntityAspect.Wrap(sender);
      if (!AcceptItem(aspect)) {
        ProcessItem(entity, RemoveItem);
      }
    }
    #endregion

    #region IDisposable
    /// <summary>
    /// Only releases event subscriptions; the managed lists keep their contents. Calling Dispose
    /// again does nothing because of _disposed.
    /// </summary>
    public void Dispose() {
      Dispose(true);
    }

    protected virtual void Dispose(bool disposing) {
      if (!_disposed) {
        if (disposing) {
          ReleaseAllHandlers();
        }
        _disposed = true;
      }
    }
    private void ReleaseAllHandlers() {
      EntityManager.Cleared -= EntityManagerClearedHandler;
      // Unhooks every entity in every live list before dropping the group subscriptions.
      Lists.SelectMany(l => l.Cast<T>()).ForEach(e => RemovePropertyChangedHandler(e));
      UnregisterForEntityGroupEvents();
    }
    private bool _disposed;
    #endregion IDisposable
  }
}
