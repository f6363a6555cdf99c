/*
 * Keeps caller-supplied lists in step with the entities an EntityManager holds for T and every
 * concrete type assignable to T. Lists are held only through weak references and are filled from
 * the local wrappers of the collected entity groups. After that, group events add accepted
 * entities, and a wrapper PropertyChanged that makes an item fail AcceptItem removes it. Clearing
 * the manager empties every list and rewires to the groups the manager then returns. Dispose
 * detaches all handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  public class EntityListManager<T> : IListManager, IDisposable where T : class {

    public EntityListManager(EntityManager entityManager, Predicate<T> filter, EntityProperty[] filterProperties)
      : this(entityManager, filter, filterProperties, null, false) {
    }

    /// <summary>
    /// Groups are collected and events wired before an initial list is managed, so ApplyToList has
    /// groups to read. The item type must be able to hold a T: with T = Customer, a
    /// List&lt;object&gt; passes and a List&lt;string&gt; is rejected.
    /// </summary>
    public EntityListManager(EntityManager entityManager, Predicate<T> filter, EntityProperty[] filterProperties, IList list, bool shouldRefresh) {
      if (entityManager == null) throw new ArgumentNullException("entityManager");
      if (filter == null) throw new ArgumentNullException("filter");

      EntityManager = entityManager;
      Filter = filter;
      FilterProperties = filterProperties;
      IncludedEntityStates = EntityState.Unchanged | EntityState.Added | EntityState.Modified;
      ExtractEntityGroups();
      RegisterForEvents();
      if (list != null) {
        Type itemType = list.GetListItemType();
        if (!itemType.IsAssignableFrom(typeof(T)))
          throw new ArgumentException("List item type must match the generic EntityListManager type");

        ManageList(list, shouldRefresh);
      }
    }

    public EntityState IncludedEntityStates { get; set; }

    #region List management

    /// <summary>
    /// A list is registered at most once. With shouldRefresh it is cleared and refilled; without
    /// it, its contents stay until later events change them.
    /// </summary>
    public void ManageList(IList list, bool shouldRefresh) {
      if (!ContainsList(list)) {
        var wr = new WeakReference(list);
        _listOfWeakLists.Add(wr);
      }
      if (shouldRefresh) {
        ApplyToList(list);
      }
    }

    private bool AnyLists {
      get { return _listOfWeakLists.Any(); }
    }

    /// <summary>
    /// Matches live targets by reference and resets the ListManager back-pointer on lists that
    /// carry one. A list that is not managed is silently ignored.
    /// </summary>
    public void UnmanageList(IList list) {
      // Removing the list here will prevent it from noticing future update notifications. 

      foreach (var wr in _listOfWeakLists.ToList()) {
        var ilist = (IList)wr.Target;
        if (ilist != null && ilist == list) {
          _listOfWeakLists.Remove(wr);
          var hlm = list as IHasListManager;
          if (hlm != null) hlm.ListManager = null;
        }
      }
    }

    /// <summary>
    /// Enumerating Lists prunes dead references only when it runs to the end, and Contains may stop
    /// early.
    /// </summary>
    public bool ContainsList(IList list) {
      return Lists.Contains(list);
    }

    // just refreshes ours - doesn't access the server. 
    public void RefreshList(IList list) {
      if (!ContainsList(list))
        throw new FensaFenException("You can only call RefreshList on lists that are already managed");
      ApplyToList(list);
    }

    public void RefreshAllLists() {
      Lists.ForEach(l => ApplyToList(l));
    }

    #endregion

    #region Config stuff

    public EntityManager EntityManager { get; private set; }

    public Predicate<T> Filter { get; set; }

    private EntityProperty[] _filterProperties;
    public EntityProperty[] FilterProperties {
      get { return _filterProperties; }
      set {
        if (_filterProperties == value) return;
        _filterProperties = value;
      }
    }

    #endregion

    #region Applying filter and updating

    List<EntityGroup> _entityGroups = new List<EntityGroup>();

    /// <summary>
    /// Builds one EntityGroup for each concrete type assignable to T in the probe assemblies,
    /// always including T itself. Abstract types are skipped.
    /// </summary>
    void ExtractEntityGroups() {
      var subTypes = typeof(T).GetTypesImplementing(FensaFen.Core.Composition.CompositionHost.Instance.ProbeAssemblies);
      if (!subTypes.Contains(typeof(T))) {
        subTypes = new List<Type>(subTypes);
        subTypes.Add(typeof(T));
      }

      var edgs = subTypes.Where(t => !t.IsAbstract)
                       .Select(t => EntityManager.GetEntityGroup(t));

      _entityGroups.AddRange(edgs);
    }

    /// <summary>
    /// Rebuilds the list from scratch by clearing it and appending each accepted local wrapper of
    /// each group. A PropertyChanged handler is hooked on every entity added.
    /// </summary>
    private void ApplyToList(IList list) {
      list.Clear();
      _entityGroups.
        SelectMany(dt => dt.LocalWrappers).
        Where(w => AcceptItem(w)).
        ForEach(w => AddItem(list, (T)w.Entity));
    }

    #endregion

    #region Entity events

    private void RegisterForEvents() {
      EntityManager.Cleared += EntityManagerClearedHandler;
      // The weak wrappers are kept in fields so the same delegate instances can later be removed
      // from each group.
      _weakEntityChangedHandler = EventHandlerUtils.MakeWeak<EntityChangedEventArgs>(EntityChangedHandler, null);
      _weakEntityPropertyChangedHandler = EventHandlerUtils.MakeWeak<EntityPropertyChangedEventArgs>(EntityPropertyChangedHandler, null);
      RegisterForEntityGroupEvents();
    }

    private void RegisterForEntityGroupEvents() {
      foreach (var g in _entityGroups) {
        g.EntityChanged += _weakEntityChangedHandler;
        g.EntityPropertyChanged += _weakEntityPropertyChangedHandler;
      }
    }

    private void UnregisterForEntityGroupEvents() {
      foreach (var g in _entityGroups) {
        if (_weakEntityPropertyChangedHandler != null)
          g.EntityPropertyChanged -= _weakEntityPropertyChangedHandler;
        if (_weakEntityChangedHandler != null)
          g.EntityChanged -= _weakEntityChangedHandler;
      }
    }

    /// <summary>
    /// Property handlers are detached before the lists are cleared, since afterwards the entities
    /// can no longer be reached through the lists. Groups are then looked up again by EntityType
    /// and rewired.
    /// </summary>
    private void EntityManagerClearedHandler(object sender, EntityManagerClearedEventArgs e) {
      // GC any remaining property changed handlers
      Action<T> f = item => RemovePropertyChangedHandler((T)item);
      foreach (var l in Lists) {
        var ts = l.Cast<T>();
        ts.ForEach(f);
        l.Clear();
      }
      UnregisterForEntityGroupEvents();
      _entityGroups = _entityGroups.Select(g => EntityManager.GetEntityGroup(g.EntityType)).ToList();
      RegisterForEntityGroupEvents();
    }

    /// <summary>
    /// Both tests must pass: the state must share a bit with IncludedEntityStates (Unchanged, Added
    /// or Modified by default), and only then is Filter called.
    /// </summary>
    private bool AcceptItem(EntityWrapper wrapper) {
      return ((wrapper.EntityState & IncludedEntityStates) > 0) && Filter((T)wrapper.Entity);
    }

    internal void EntityChangedHandler(object sender, EntityChangedEventArgs args) {
      if (!AnyLists) return;
      var act = args.Action;
      var wrapper = args.EntityWrapper;
      var entity = (T)args.Entity;
      // A pure Add appends directly. When Add is combined with other flags, AddItemIfNew keeps out
      // an entity the list already holds.
      if ((act & EntityAction.Add) > 0) {
        if (AcceptItem(wrapper))
          ProcessItem(entity, (act == EntityAction.Add) ? AddItem : (EntityListManager<T>.ProcessItemDelegate)AddItemIfNew);
      } else if ((act & EntityAction.AcceptChanges) > 0) {
        if (AcceptItem(wrapper)) {
          ProcessItem(entity, AddItemIfNew);
        }
      } else if ((act & (EntityAction.RejectChanges | EntityAction.CancelEdit)) > 0) {
        if (wrapper.EntityState != EntityState.Detached && AcceptItem(wrapper))
          ProcessItem(entity, AddItemIfNew);
      }
    }

    internal void EntityPropertyChangedHandler(object sender, EntityPropertyChangedEventArgs args) {
      if (!AnyLists) return;
      if (args.EntityWrapper.EntityState == EntityState.Detached) return;
      // A null FilterProperties re-evaluates every property change; otherwise changes to unlisted
      // properties are ignored. This handler only adds items.
      if (_filterProperties != null && !_filterProperties.Contains(args.Property)) return;
      var entity = (T)args.Entity;
      if (AcceptItem(args.EntityWrapper)) {
        ProcessItem(entity, AddItemIfNew);
      }
    }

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



    private delegate void ProcessItemDelegate(IList list, T entity);

    /// <summary>
    /// Applies one entity change to every live managed list.
    /// </summary>
    private void ProcessItem(T entity, ProcessItemDelegate processDelegate) {
      Lists.ForEach(l => processDelegate(l, entity));
    }

    /// <summary>
    /// Yields live targets from a snapshot, so the list of weak references can change during
    /// iteration. Dead references found on the way are removed from _listOfWeakLists only after the
    /// last item has been yielded.
    /// </summary>
    private IEnumerable<IList> Lists {
      get {
        foreach (var wr in _listOfWeakLists.ToList()) {
          var ilist = (IList)wr.Target;
          if (ilist == null) {
            _expiredWeakRefs.Add(wr);
            continue;
          }
          yield return ilist;
        }
        if (_expiredWeakRefs.Count > 0) {
          foreach (var wr in _expiredWeakRefs) {
            _listOfWeakLists.Remove(wr);
          }
          _expiredWeakRefs.Clear();
        }
      }
    }

    /// <summary>
    /// One weak handler is created lazily and shared by all entities, so
    /// RemovePropertyChangedHandler can unsubscribe it by the same reference.
    /// </summary>
    private void AddPropertyChangedHandler(T entity) {
      if (_weakPropertyChangedHandler == null) {
        _weakPropertyChangedHandler = new PropertyChangedWeakEventHandler<EntityListManager<T>>(PropertyChangedHandler, null);
      }
      EntityWrapper.Wrap(entity).PropertyChanged += _weakPropertyChangedHandler;
    }

    private void RemovePropertyChangedHandler(T entity) {
      EntityWrapper.Wrap(entity).PropertyChanged -= _weakPropertyChangedHandler;
    }

    /// <summary>
    /// Only removes. Any property change that makes the entity fail AcceptItem takes it out of
    /// every list, for example a Modified entity whose Filter now returns false.
    /// </summary>
    internal void PropertyChangedHandler(object sender, PropertyChangedEventArgs args) {
      var wrapper = sender as EntityWrapper;
      if (wrapper == null) return;
      var entity = (T)wrapper.Entity;
      if (!AcceptItem(wrapper)) {
        ProcessItem(entity, RemoveItem);
      }
    }

    System.Collections.Generic.List<WeakReference> _expiredWeakRefs = new System.Collections.Generic.List<WeakReference>();
    System.Collections.Generic.List<WeakReference> _listOfWeakLists = new System.Collections.Generic.List<WeakReference>();
    private PropertyChangedWeakEventHandler<EntityListManager<T>> _weakPropertyChangedHandler;
    private EventHandler<EntityChangedEventArgs> _weakEntityChangedHandler;
    private EventHandler<EntityPropertyChangedEventArgs> _weakEntityPropertyChangedHandler;

    #endregion

    #region IDisposable Members

    public void Dispose() {
      Dispose(true);
    }

    bool _disposed = false;
    /// <summary>
    /// The _disposed flag makes every call after the first do nothing. Handlers are released only
    /// when disposing is true.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (!_disposed) {
        if (disposing) {
          // dispose managed state (managed objects).
          ReleaseAllHandlers();
        }
        // Note disposing has been done.
        _disposed = true;
      }
    }

    private void ReleaseAllHandlers() {
      EntityManager.Cleared -= EntityManagerClearedHandler;
      // Handlers are detached from every entity still held in a live list; the lists keep their
      // contents.
      Lists.SelectMany(l => l.Cast<T>()).ForEach(e => RemovePropertyChangedHandler(e));
      UnregisterForEntityGroupEvents();
    }
    #endregion
  }
}
