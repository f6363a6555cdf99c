using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

using FensaFen.Core;

namespace FensaFen.EntityModel {
  [CollectionDataContract]
  public sealed class RelatedEntityList<T> : IList<T>, IList, INotifyPropertyChanged, INotifyCollectionChanged, IInternalRelatedEntityList, INeedsCustomConversion where T : class {
    private readonly List<T> _innerList = new List<T>();
    private bool _isReadOnly;
    private bool _isBusy;
    private T _itemInProgress;
    internal static RelatedEntityList<T> Empty = new RelatedEntityList<T>(new List<T>());

    public event EventHandler<PendingEntityListResolvedEventArgs<T>> PendingEntityListResolved;

    #region Ctors
    /// <summary>
    /// This ctor is normally used only during materialization and serialization. Attempting to call this
    /// method at any other time results in an Exception.
    /// </summary>
    public RelatedEntityList() {

      // skip validation if pocos because they may not have metadata yet
      // and because we are code first - i.e. this is not really done by the user
      if (EntityMetadataStore.Instance.GetEntityMetadata(typeof(T)).IsCodeFirst) return;

      var context = SerializationContext.ThreadLocalValue;
      if (context == null) {
        throw new Exception("This ctor is for internal use and can only be called during Entity materialization and serialization.");
      }
    }

    /// <summary>
    /// Construct a new RelatedEntityList with the specified collection of items.
    /// </summary>
    /// <param name="collection">
    /// Collection of entities to initialize this RelatedEntityList with.</param>
    public RelatedEntityList(IEnumerable collection) : this(collection.Cast<T>(), null) {
    }

    /// <summary>
    /// Construct a new RelatedEntityList with the specified collection of items and ListEntityReference.
    /// </summary>
    /// <param name="collection">
    /// Collection of entities to initialize this RelatedEntityList with.</param>
    /// <param name="listReference">
    /// ListEntityReference describing the relationship this RelatedEntityList is a member of.</param>
    public RelatedEntityList(IEnumerable<T> collection, ListEntityReference<T> listReference) {
      _innerList = new List<T>(collection);
      this.ListReference = listReference;

      if (listReference != null) {
        var navProp = listReference.Link.ToNavigationEntityProperty;
        if (navProp != null) {
          _isReadOnly = navProp.IsCollectionReadOnly;
        }
        else {
          _isReadOnly = false;

        }
      }
      else {
        _isReadOnly = false;
      }
    }
    #endregion

    /// <summary>
    /// For internal use only. Creates a new entity list based on typed elements.
    /// </summary>
    static internal RelatedEntityList<T> CustomConvert(IEnumerable items) {
      return new RelatedEntityList<T>(items);
    }

    internal RelatedEntityList<T> FilterBy(Predicate<ObjectWithContext> acceptPredicate, object filterContext) {
      IEnumerable<T> filteredList = this.Where(item => acceptPredicate(new ObjectWithContext(item, filterContext)));
      return new RelatedEntityList<T>(filteredList, ListReference);
    }

    public ListEntityReference<T> ListReference { get; internal set; }

    public void Reload(MergeStrategy mergeStrategy) {
      ListReference.Load(mergeStrategy);
    }

    public bool IsPendingEntityList { get; internal set; }

    #region IList<T> Members
    #region Support Methods
    private void AddOrInsert(int index, T item, bool updateInverse) {
      if (_itemInProgress == item || _innerList.Contains(item)) {
        return;
      }

      _itemInProgress = item;
      CheckReentrancy();
      EntityAspect entityAspect = EntityAspect.Wrap(item);
      if (entityAspect.IsNullEntity) {
        throw new InvalidOperationException("Null entities cannot be added to a RelatedEntityList");
      }

      // During materialization or serialization we don't want to attach within a List ctor
      // also within orphaned nav props we don't have a List ref
      if (SerializationContext.ThreadLocalValue != null || ListReference == null) {
        _itemInProgress = null;
        AddOrInsertCore(index, item);
        return;
      }


      ListReference.AttachIfPossible(entityAspect);
      _itemInProgress = null;
      index = AddOrInsertCore(index, item);

      if (updateInverse) {
        AddInverse(item);
      }

      if (ListReference.Link.EntityRelation.IsManyToMany) {
        ListReference.FromWrapper.AddManyToManyChange(ListReference.PropertyName, item, true);
      }

      if (ListReference.FromWrapper.EntityGroup.ChangeNotificationEnabled) {
        OnPropertyChanged("Count");
        OnPropertyChanged("Items[]");
        OnNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
      }
    }

    internal void RemoveAt(int index, bool updateInverse) {
      CheckReentrancy();
      T item = _innerList[index];
      _innerList.RemoveAt(index);

      if (ListReference == null) {
        return;
      }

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

    private void AddInverse(T otherEntity) {
      EntityAspect thisAspect = ListReference.FromWrapper;
      EntityRelationLink inverse = ListReference.Link.GetInverse();

      EntityAspect other = EntityAspect.Wrap(otherEntity);
      EntityReferenceBase otherRef = other.GetEntityReference(inverse);
      if (otherRef.IsScalar) {
        otherRef.AddEntity(thisAspect.Entity, true);
      }
      else {
        otherRef.AddEntity(thisAspect.Entity, false);
      }
    }

    private void RemoveInverse(T otherEntity) {
      // This occurs during POCO rollback where we can't unwind the changes
      var otherAspect = EntityAspect.Wrap(otherEntity);
      if (ListReference == null) {
        return;
      }
      EntityAspect thisAspect = ListReference.FromWrapper;
      EntityRelationLink inverse = ListReference.Link.GetInverse();

      EntityReferenceBase otherRef = otherAspect.GetEntityReference(inverse);
      if (otherRef.IsScalar) {
        otherRef.RemoveEntity(thisAspect.Entity, false);
      }
      else {
        otherRef.RemoveEntity(thisAspect.Entity, false);
      }
    }
    #endregion

    #region Methods
    /// <summary>
    /// Determines the index of a specific item in the collection.
    /// </summary>
    /// <param name="item">
    /// The item to locate.
    /// </param>
    /// <returns>
    /// Index of item; -1, if it doesn't exist.
    /// </returns>
    public int IndexOf(T item) {
      return _innerList.IndexOf(item);
    }

    /// <summary>
    /// Inserts an item at a specified index.
    /// </summary>
    /// <param name="index">
    /// The zero-based index at which item should be inserted.
    /// </param>
    /// <param name="item">
    /// The item to be inserted.
    /// </param>
    public void Insert(int index, T item) {
      CheckReadOnly();
      AddOrInsert(index, item, true);
    }

    private void CheckReadOnly() {
      if (this.IsReadOnly) {
        throw new NotSupportedException("This list is ReadOnly");
      }
    }

    private int AddOrInsertCore(int index, T item) {
      if (index == -1) {
        _innerList.Add(item);
        return _innerList.Count - 1;
      }
      else {
        _innerList.Insert(index, item);
        return index;
      }
    }

    /// <summary>
    /// Removes the item at a specified index.
    /// </summary>
    /// <param name="index">
    /// The zero-based index of the item to remove.
    /// </param>
    public void RemoveAt(int index) {
      CheckReadOnly();
      RemoveAt(index, true);
    }

    /// <summary>
    /// Gets/sets the item at a specified index.
    /// </summary>
    public T this[int index] {
      get {
        return _innerList[index];
      }
      set {
        throw new NotSupportedException();
      }
    }

    /// <summary>
    /// Adds an item to the end of the RelatedEntityList.
    /// </summary>
    public void Add(T item) {
      CheckReadOnly();
      AddOrInsert(-1, item, true);
    }

    /// <summary>
    /// Adds an item to the end of the RelatedEntityList with an argument that
    /// indicates whether to update the inverse relationship or not.
    /// </summary>
    internal void Add(T item, bool updateInverse) {
      AddOrInsert(-1, item, updateInverse);
    }

    /// <summary>
    /// Clears the RelatedEntityList.
    /// </summary>
    public void Clear() {
      CheckReadOnly();
      CheckReentrancy();

      List<T> removedItems = new List<T>(_innerList);
      _innerList.Clear();

      removedItems.ForEach(item => {
        RemoveInverse(item);
        if (ListReference != null && ListReference.Link.EntityRelation.IsManyToMany) {
          ListReference.FromWrapper.AddManyToManyChange(ListReference.PropertyName, item, false);
        }
      });

      OnPropertyChanged("Count");
      OnPropertyChanged("Items[]");
      OnNotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Determines whether the RelatedEntityList contains item.
    /// </summary>
    public bool Contains(T item) {
      return _innerList.Contains(item);
    }

    /// <summary>
    /// Copies the contents of the RelatedEntityList to array at arrayIndex and beyond.
    /// </summary>
    /// <param name="array">
    /// Destination array.
    /// </param>
    /// <param name="arrayIndex">
    /// Index in the destination array at which copying begins.
    /// </param>
    public void CopyTo(T[] array, int arrayIndex) {
      _innerList.CopyTo(array, arrayIndex);
    }
    #endregion

    #region Properties
    /// <summary>
    /// Gets the number of items in the Collection.
    /// </summary>
    public int Count {
      get { return _innerList.Count; }
    }
    #region IsReadOnly
    public bool IsReadOnly {
      get {
        // Allow add operations as a part of deserialization operations
        // 2011-02-04 Allow all updates under serialization.
        // Need to fix this if we ever allow slot level serialization.
        return _isReadOnly && SerializationContext.ThreadLocalValue == null && !IsSerializing;
      }
      set { _isReadOnly = value; }
    }

    private bool IsSerializing {
      get {
        return ListReference != null && ListReference.FromWrapper.SerializationContext != null;
      }
    }
    #endregion
    #endregion



    /// <summary>
    /// Removes the first occurence of item from the collection.
    /// </summary>
    public bool Remove(T item) {
      CheckReadOnly();
      return Remove(item, true);
    }

    internal bool Remove(T item, bool updateInverse) {
      int index = _innerList.IndexOf(item);
      if (index >= 0) {
        RemoveAt(index, updateInverse);
        return true;
      }

      return false;
    }

    #endregion // IList<T> Members

    #region IList<T>, IList, ICollection and IEnumerable Interface Implementations

    #region IEnumerable Members
    public IEnumerator<T> GetEnumerator() {
      return _innerList.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return _innerList.GetEnumerator();
    }
    #endregion // IEnumerable Members

    #region IList Members
    int IList.Add(object value) {
      this.Add((T)value);
      return _innerList.Count - 1;
    }

    void IList.Clear() {
      this.Clear();
    }

    bool IList.Contains(object value) {
      return this.Contains((T)value);
    }

    int IList.IndexOf(object value) {
      return this.IndexOf((T)value);
    }

    void IList.Insert(int index, object value) {
      this.Insert(index, (T)value);
    }

    bool IList.IsFixedSize {
      get { return false; }
    }

    bool IList.IsReadOnly {
      get { return this.IsReadOnly; }
    }

    void IList.Remove(object value) {
      this.Remove((T)value);
    }

    void IList.RemoveAt(int index) {
      this.RemoveAt(index);
    }

    object IList.this[int index] {
      get {
        return this[index];
      }
      set {
        throw new NotSupportedException();
      }
    }
    #endregion // IList Members

    #region ICollection Members

    void ICollection.CopyTo(Array array, int index) {
      foreach (T item in _innerList) {
        array.SetValue(item, index);
        ++index;
      }
    }

    int ICollection.Count {
      get { return this.Count; }
    }

    bool ICollection.IsSynchronized {
      get { return false; }
    }

    object ICollection.SyncRoot {
      get { return ((ICollection)_innerList).SyncRoot; }
    }

    #endregion // ICollection Members

    #endregion // IList<T>, IList, ICollection and IEnumerable Interface Implementations

    void IInternalRelatedEntityList.OnPendingEntityListResolved(IInternalRelatedEntityList relatedEntityList) {
      OnPendingEntityListResolved((RelatedEntityList<T>)relatedEntityList);
    }

    internal void OnPendingEntityListResolved(RelatedEntityList<T> resolvedEntities) {
      if (resolvedEntities == null) {
        resolvedEntities = new RelatedEntityList<T>(new List<T>(), this.ListReference);
      }

      var handler = PendingEntityListResolved;

      IsPendingEntityList = false;

      var args = new PendingEntityListResolvedEventArgs<T>(resolvedEntities);
      
      if (handler != null) handler(this, args);
    }

    #region INotifyPropertyChanged Members

    /// <summary>
    /// Occurs when a property value changes. 
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    void OnPropertyChanged(string propertyName) {
      if (PropertyChanged == null) return;
      try {
        _isBusy = true;
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
      finally {
        _isBusy = false;
      }
    }
    #endregion

    #region INotifyCollectionChanged Members
    /// <summary>
    /// Occurs when an item is added, removed, changed, moved, or the entire list is refreshed. 
    /// </summary>
    public event NotifyCollectionChangedEventHandler CollectionChanged;

    void OnNotifyCollectionChanged(NotifyCollectionChangedEventArgs args) {
      if (CollectionChanged == null) return;
      try {
        _isBusy = true;
        CollectionChanged(this, args);
      }
      finally {
        _isBusy = false;
      }
    }
    #endregion
    #region Re-entracy checks
    void CheckReentrancy() {
      if (_isBusy) {
        throw new InvalidOperationException("RelatedEntityList's are not reentrant");
      }
    }
    #endregion
  }
}
