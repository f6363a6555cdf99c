/*
 * Holds the entities on the many side of a navigation property and keeps both ends of the relation
 * in step as items are added or removed. The public IList members first check read-only state,
 * then go through AddOrInsert or RemoveAt(index, updateInverse). Those methods change the inner
 * list, update the inverse reference on the other entity, record many-to-many changes on the
 * owning wrapper, and raise Count, Items[] and collection events. While a SerializationContext is
 * active on the thread, adds only fill the list and read-only is lifted. An _isBusy flag, set
 * while events are raised, makes changes attempted from a handler throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Validation;

namespace FensaFen.EntityModel {
  [CollectionDataContract]
  public sealed class RelatedEntityList<T>:
      IList<T>,
      IList,
      INotifyPropertyChanged,
      INotifyCollectionChanged,
      IInternalRelatedEntityList,
      INeedsCustomConversion
    where T:class {

    /// <summary>
    /// Initializes a new instance of the <see cref="RelatedEntityList{T}"/> class.
    /// </summary>
    public RelatedEntityList() {
      // Only materialization and serialization code may use this constructor, and that code sets
      // the thread-local SerializationContext first. The list built here has no ListReference, so
      // its adds take the serialization path in AddOrInsert, which returns before ListReference is
      // used.
      var ctx = SerializationContext.ThreadLocalValue;
      if (ctx == null) {
        string msg = "This ctor is for internal use and can only be called during Entity materialization and serialization.";
        throw new Exception(msg);
      }
    }
    #region Ctor

    /// <summary>
    /// Casts each item of an untyped sequence to T and passes no ListReference, so the resulting
    /// list is not read-only; CustomConvert and the static Empty use this constructor.
    /// </summary>
    public RelatedEntityList(IEnumerable collection) : this(collection.Cast<T>(), null) {
    }

    /// <summary>
    /// The sequence is copied with ToList, so later changes to the source do not reach this list,
    /// and a deferred query such as the one in FilterBy is run here.
    /// </summary>
    public RelatedEntityList(IEnumerable<T> collection, ListEntityReference<T> listReference) {
      _innerList = collection.ToList();
      ListReference = listReference;
      if (listReference != null) {
        // If the other end of the association has a readonly collection then we 
        // set this one to readonly as well.
        NavigationEntityProperty navProp = listReference.Link.ToNavigationEntityProperty;
        if (navProp != null) {
          _isReadOnly = navProp.IsCollectionReadOnly;
        } else {
          _isReadOnly = false;
        }
      } else {
        _isReadOnly = false;
      }
    }
    #endregion

    internal static RelatedEntityList<T> CustomConvert(IEnumerable items) {
      return new RelatedEntityList<T>(items);
    }

    /// <summary>
    /// Returns a new list of the items that acceptPredicate accepts, each one paired with
    /// filterContext, and leaves this list unchanged. The result shares this list's ListReference,
    /// so its read-only state is worked out again from the same link.
    /// </summary>
    internal RelatedEntityList<T> FilterBy(System.Predicate<ObjectWithContext> acceptPredicate, object filterContext) {
      IEnumerable<T> filteredItems = this.Where(item => acceptPredicate(new ObjectWithContext(item, filterContext)));
      return new RelatedEntityList<T>(filteredItems, ListReference);
    }

    /// <summary>
    /// Gets the related <see cref="ListEntityReference{T}"/>. 
    /// </summary>
    /// <value>The list reference <see cref="ListEntityReference{T}"/>.</value>
    public ListEntityReference<T> ListReference { get; internal set; }

    public void Reload(MergeStrategy mergeStrategy) {
      ListReference.Load(mergeStrategy);
    }

    public bool IsPendingEntityList { get; internal set; }

    /// <summary>
    /// Occurs when a pending EntityList has been resolved. 
    /// </summary>
    public event EventHandler<PendingEntityListResolvedEventArgs<T>> PendingEntityListResolved;

    /// <summary>
    /// The duplicate check runs before the reentrancy and null-entity checks, so adding an item
    /// that is already present does nothing, even from an event handler. Outside serialization the
    /// entity is attached if possible before it is stored, and the index returned by
    /// AddOrInsertCore is the one reported in the Add event.
    /// </summary>
    private void AddOrInsert(int index, T item, bool updateInverse) {
      // an entity already in this list is not added again
      if (_innerList.Contains(item)) return;

      CheckReentrancy();

      EntityWrapper entityWrapper = EntityWrapper.Wrap(item);
      if (entityWrapper.IsNullEntity) {
        throw new InvalidOperationException("Null entities cannot be added to a RelatedEntityList");
      }
      // During deserialization the list is only filled: attachment, inverse updates, many-to-many
      // tracking and events are all skipped, and ListReference may be null at this point.
      if (SerializationContext.ThreadLocalValue != null) {
        AddOrInsertCore(index, item);
        return;
      }
      ListReference.AttachIfPossible(entityWrapper);

      index = AddOrInsertCore(index, item);
      if (updateInverse) {
        AddInverse(item);
      }
      // Many-to-many additions are recorded on the owning wrapper under this property's name, with
      // true marking an add; RemoveAt records false for a removal.
      if (ListReference.Link.EntityRelation.IsManyToMany) {
        ListReference.FromWrapper.AddManyToManyChange(ListReference.PropertyName, item, true);
      }
      if (ListReference.FromWrapper.EntityGroup.ChangeNotificationEnabled) {
        OnPropertyChanged("Count");
        OnPropertyChanged("Items[]");
        OnNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
      }
    }
    /// <summary>
    /// Removes by position and reports that same position in the Remove event. An index outside
    /// 0..Count-1 throws from the inner list before any other state changes. Passing false for
    /// updateInverse leaves the other entity's reference untouched.
    /// </summary>
    internal void RemoveAt(int index, bool updateInverse) {
      CheckReentrancy();

      T item = _innerList[index];
      _innerList.RemoveAt(index);
      if (updateInverse) {
        RemoveInverse(item);
      }
      if (ListReference.Link.EntityRelation.IsManyToMany) {
        ListReference.FromWrapper.AddManyToManyChange(ListReference.PropertyName, item, false);
      }
      if (ListReference.FromWrapper.EntityGroup.ChangeNotificationEnabled) {
        OnPropertyChanged("Count");
        OnPropertyChanged("Items[]");
        OnNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
      }
    }
    /// <summary>
    /// Adds the owning entity to the reference that the other entity holds for the inverse link,
    /// and passes a different second argument for scalar and collection references.
    /// </summary>
    private void AddInverse(T otherEntity) {
      EntityWrapper thisWrapper = this.ListReference.FromWrapper;
      EntityRelationLink inverseLink = this.ListReference.Link.GetInverse();
      EntityWrapper otherWrapper = EntityWrapper.Wrap(otherEntity);
      EntityReferenceBase inverseReference = otherWrapper.GetEntityReference(inverseLink);
      if (inverseReference.IsScalar) {
        inverseReference.AddEntity(thisWrapper.Entity, true);
      } else {
        inverseReference.AddEntity(thisWrapper.Entity, false);
      }
    }
    private void RemoveInverse(T otherEntity) {
      EntityWrapper thisWrapper = this.ListReference.FromWrapper;
      EntityRelationLink inverseLink = this.ListReference.Link.GetInverse();
      EntityWrapper otherWrapper = EntityWrapper.Wrap(otherEntity);
      EntityReferenceBase inverseReference = otherWrapper.GetEntityReference(inverseLink);
      if (inverseReference.IsScalar) {
        inverseReference.RemoveEntity(thisWrapper.Entity, false);
      } else {
        inverseReference.RemoveEntity(thisWrapper.Entity, false);
      }
    }

    #region IList<T> etc

    public int IndexOf(T item) {
      return _innerList.IndexOf(item);
    }

    public void Insert(int index, T item) {
      CheckReadOnly();
      AddOrInsert(index, item, true);
    }

    /// <summary>
    /// Guards only the public mutators; the internal Add and Remove overloads that take
    /// updateInverse do not call it.
    /// </summary>
    void CheckReadOnly() {
      if (IsReadOnly)
        throw new NotSupportedException("This list is ReadOnly");
    }
    /// <summary>
    /// An index of -1 means append. For example, with 3 items, Add passes -1, the item lands at
    /// position 3 and 3 is returned; Insert(1, x) returns 1.
    /// </summary>
    private int AddOrInsertCore(int index, T item) {
      if (index == -1) {
        _innerList.Add(item);
        return _innerList.Count - 1;
      } else {
        _innerList.Insert(index, item);
        return index;
      }
    }
    public void RemoveAt(int index) {
      CheckReadOnly();
      RemoveAt(index, true);
    }

    public T this[int index] {
      get {
        return _innerList[index];
      }
      // Replacing an item in place is not supported; use RemoveAt and Insert instead.
      set {
        throw new NotSupportedException();
      }
    }

    public void Add(T item) {
      CheckReadOnly();
      AddOrInsert(-1, item, true);
    }

    // used by extension methods
    internal void Add(T item, bool updateInverse) {
      AddOrInsert(-1, item, updateInverse);
    }

    public void Clear() {
      CheckReadOnly();
      CheckReentrancy();
      // The items are copied before clearing so that the inverse references and the many-to-many
      // removals can still be processed for each one.
      var oldList = _innerList.ToList();
      _innerList.Clear();
      // Unlike RemoveAt, Clear raises Reset, and it notifies even when change notification is
      // disabled on the entity group.
      oldList.ForEach(item => RemoveInverse(item));
      if (ListReference.Link.EntityRelation.IsManyToMany) {
        oldList.ForEach(item => ListReference.FromWrapper.AddManyToManyChange(ListReference.PropertyName, item, false));
      }
      OnPropertyChanged("Count");
      OnPropertyChanged("Items[]");
      OnNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    public bool Contains(T item) {
      return _innerList.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex) {
      _innerList.CopyTo(array, arrayIndex);
    }

    public int Count {
      get {
        return _innerList.Count;
      }
    }

    public bool IsReadOnly {
      get {
        // read only applies only outside of serialization.
        return _isReadOnly && ((SerializationContext.ThreadLocalValue == null) && (!(IsSerializing)));
      }
      set {
        _isReadOnly = value;
      }
    }
    /// <summary>
    /// True while the owning entity's wrapper has its own SerializationContext, which lifts
    /// read-only even when no thread-local context is set. It is false when there is no
    /// ListReference.
    /// </summary>
    bool IsSerializing {
      get {
        if (ListReference == null) return false;
        return ListReference.FromWrapper.SerializationContext != null;
      }
    }
    public bool Remove(T item) {
      CheckReadOnly();
      return Remove(item, true);
    }

    /// <summary>
    /// Returns false without raising any events when the item is not in the list.
    /// </summary>
    internal bool Remove(T item, bool updateInverse) {
      int index = _innerList.IndexOf(item);
      if (index >= 0) {
        RemoveAt(index, updateInverse);
        return true;
      } else {
        return false;
      }
    }

    public IEnumerator<T> GetEnumerator() {
      return _innerList.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return _innerList.GetEnumerator();
    }

    #endregion

    #region IList Members

    int IList.Add(object value) {
      Add((T)value);
      return _innerList.Count - 1;
    }

    void IList.Clear() {
      Clear();
    }

    bool IList.Contains(object value) {
      return Contains((T)value);
    }

    int IList.IndexOf(object value) {
      return IndexOf((T)value);
    }

    void IList.Insert(int index, object value) {
      Insert(index, (T)value);
    }

    bool IList.IsFixedSize {
      get { return false; }
    }

    bool IList.IsReadOnly {
      get { return IsReadOnly; }
    }

    void IList.Remove(object value) {
      Remove((T)value);
    }

    void IList.RemoveAt(int index) {
      RemoveAt(index);
    }

    object IList.this[int index] {
      get {
        return this[index];
      }
      set {
        throw new NotSupportedException();
      }
    }

    #endregion

    #region ICollection Members

    /// <summary>
    /// Copies the items one by one with SetValue, so the target array's element type must accept T.
    /// Count slots are written, starting at index.
    /// </summary>
    void ICollection.CopyTo(Array array, int index) {
      foreach (T item in _innerList) {
        array.SetValue(item, index);
        index++;
      }
    }

    int ICollection.Count {
      get { return Count; }
    }

    bool ICollection.IsSynchronized {
      get { return false; }
    }

    object ICollection.SyncRoot {
      get { return ((ICollection)_innerList).SyncRoot; }
    }

    #endregion

    void IInternalRelatedEntityList.OnPendingEntityListResolved(IInternalRelatedEntityList relatedEntityList) {
      OnPendingEntityListResolved((RelatedEntityList<T>) relatedEntityList);
    }

    internal void OnPendingEntityListResolved(RelatedEntityList<T> resolvedEntities) {
      // if the resolved entities are empty, we create a new RelatedEntityList in order
      // to pass the link information to the listener.
      if (resolvedEntities == null ) {
        resolvedEntities = new RelatedEntityList<T>(new List<T>(), this.ListReference);
      }
      // The handler delegate is copied before IsPendingEntityList is cleared, and the flag is
      // cleared before any handler runs, so handlers already see the list as resolved.
      var copyOfPendingEntityListResolved = PendingEntityListResolved;
      IsPendingEntityList = false;
      var args = new PendingEntityListResolvedEventArgs<T>(resolvedEntities);
      if (copyOfPendingEntityListResolved != null) copyOfPendingEntityListResolved(this, args);
    }

    #region CheckReentrancy

    /// <summary>
    /// Throws while a PropertyChanged or CollectionChanged handler of this list is running, because
    /// _isBusy is set only for the length of each event call.
    /// </summary>
    void CheckReentrancy() {
      if (_isBusy) {
        throw new InvalidOperationException("RelatedEntityList's are not reentrant");
      }
    }

    #endregion

    #region PropertyChanged event

    public event PropertyChangedEventHandler PropertyChanged;

    void OnPropertyChanged(string propertyName) {
      if (PropertyChanged == null) return;

      // _isBusy is reset in finally, so a handler that throws does not leave the list locked
      // against later changes.
      try {
        _isBusy = true;
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      } finally {
        _isBusy = false;
      }
    }

    #endregion

    #region NotifyCollectionChanged event

    public event NotifyCollectionChangedEventHandler CollectionChanged;

    void OnNotifyCollectionChanged(NotifyCollectionChangedEventArgs args) {
      if (CollectionChanged == null) return;

      try {
        _isBusy = true;
        CollectionChanged(this, args);
      } finally {
        _isBusy = false;
      }
    }

    #endregion

    #region Private Fields

    private List<T> _innerList = new List<T>();
    /// <summary>
    /// One instance is shared per T, and it has no ListReference.
    /// </summary>
    internal static RelatedEntityList<T> Empty = new RelatedEntityList<T>(new List<T>());

    private bool _isReadOnly;
    private bool _isBusy; // non-reentrancy check

    #endregion
  }
}
