namespace FensaFen.Persistence {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Data;

  using FensaFen.Util;

  /// <summary>
  /// Provides a read-only proxy for an <see cref="EntityList{T}"/>.
  /// </summary>
  /// <typeparam name='T'>
  /// Any <see cref="Entity"/> subclass.
  /// </typeparam>
  public class ReadOnlyEntityList<T> : IList<T>, IRefresh, IBindingList, IList, IHasListManager, IAdaptiveList, ITypedList, IRaiseItemChangedEvents
      where T : Entity {

    /// <summary>
    /// The wrapped list; every read, sort, search and refetch goes to it, so changes made through
    /// other references to it show up here.
    /// </summary>
    private EntityList<T> mInnerList;
    /// <summary>
    /// Only stored here; nothing in this class reads it or acts on it.
    /// </summary>
    private bool mNeedsRefreshing;
    private bool mRaiseListChangedEvents;
    private WeakEventHandler<ListChangedEventHandler, ListChangedEventArgs> mWeakListChangedHandler;

    /// <summary>
    /// Gets or sets a value indicating whether a <seealso cref="ListChanged"/> event should be raised.
    /// </summary>
    /// <value><c>true</c> if a ListChanged event should be raised; otherwise, <c>false</c>.</value>
    public bool RaiseListChangedEvents {
      // Events pass only when both this wrapper and the inner list allow them, so turning either
      // one off silences the wrapper.
      get { return InnerList.RaiseListChangedEvents && mRaiseListChangedEvents; }
      set { mRaiseListChangedEvents = value; }
    }

    /// <summary>
    /// Determines whether this collection uses global <see cref="PropertyDescriptor"/> references.
    /// </summary>
    public bool UsesGlobalPropertyDescriptors {
      get { return InnerList.UsesGlobalPropertyDescriptors; }
      // The setting belongs to the inner list; it can be read here but not changed.
      set { throw new NotSupportedException("This collection is read-only"); }
    }

    /// <summary>
    /// Occurs when the value or the metadata of an item in the <see cref="ReadOnlyEntityList{T}"/> changes.
    /// </summary>
    public event ListChangedEventHandler ListChanged;

    /// <summary>
    /// Returns true if the list is sorted
    /// </summary>
    public bool IsSorted {
      get { return InnerList.IsSorted; }
    }

    /// <summary>
    /// Gets or sets the list manager associated with this instance.
    /// A list manager manages a list of entities.
    /// </summary>
    public IListManager ListManager {
      get { return InnerList.ListManager; }
      set { throw new NotSupportedException("This collection is read-only"); }
    }

    /// <summary>
    /// The inner <see cref="EntityList{T}"/> that this class serves as a proxy for.
    /// </summary>
    protected EntityList<T> InnerList {
      get { return mInnerList; }
    }

    /// <summary>
    /// The inner <see cref="IBindingList"/> that this class serves as a proxy for. Exposed
    /// for subclasses so that behavior can be customized using inheritance.
    /// </summary>
    protected IBindingList InnerBindingList {
      get { return mInnerList; }
    }

    /// <summary>
    /// The inner <see cref="IList"/> that this class serves as a proxy for. Exposed
    /// for subclasses so that behavior can be customized using inheritance.
    /// </summary>
    protected IList InnerIList {
      get { return mInnerList; }
    }

    /// <summary>
    /// Returns true if the underlying list needs to be refreshed.
    /// </summary>
    public bool NeedsRefreshing {
      get { return mNeedsRefreshing; }
      set { mNeedsRefreshing = value; }
    }

    /// <summary>
    /// Edits to item properties are allowed; only changes to membership are refused.
    /// </summary>
    bool IBindingList.AllowEdit {
      get { return true; }
    }

    /// <summary>
    /// Tells binding controls not to offer a new row, which matches AddNew throwing.
    /// </summary>
    bool IBindingList.AllowNew {
      get { return false; }
    }

    bool IBindingList.AllowRemove {
      get { return false; }
    }

    ListSortDirection IBindingList.SortDirection {
      get { return InnerBindingList.SortDirection; }
    }

    PropertyDescriptor IBindingList.SortProperty {
      get { return InnerBindingList.SortProperty; }
    }

    bool IBindingList.SupportsChangeNotification {
      get { return InnerBindingList.SupportsChangeNotification; }
    }

    bool IBindingList.SupportsSearching {
      get { return InnerBindingList.SupportsSearching; }
    }

    bool IBindingList.SupportsSorting {
      get { return InnerBindingList.SupportsSorting; }
    }

    /// <summary>
    /// Gets the <see cref="ReadOnlyEntityList{T}"/> element at the specified index.
    /// Throws an exception if you attempt to set a value in this read-only list.
    /// </summary>
    public T this[int index] {
      get { return InnerList[index]; }
      set { throw new NotSupportedException("This collection is read-only"); }
    }

    /// <summary>
    /// Always returns <c>true</c>; this list is read-only.
    /// </summary>
    public bool IsReadOnly {
      get { return true; }
    }

    /// <summary>
    /// Not fixed size because the inner list can still grow or shrink, and Count follows it.
    /// </summary>
    bool IList.IsFixedSize {
      get { return false; }
    }

    bool IList.IsReadOnly {
      get { return true; }
    }

    object IList.this[int index] {
      get { return InnerList[index]; }
      set { throw new NotSupportedException("This collection is read-only"); }
    }

    /// <summary>
    /// Gets the number of objects actually contained in the <see cref="ReadOnlyEntityList{T}"/>.
    /// </summary>
    public int Count {
      get { return InnerList.Count; }
    }

    /// <summary>
    /// Gets a value indicating if access to the <see cref="ReadOnlyEntityList{T}"/> is synchronized (thread safe).
    /// </summary>
    public bool IsSynchronized {
      get { return InnerIList.IsSynchronized; }
    }

    /// <summary>
    /// Gets an object that can be used to synchronize access to the <see cref="ReadOnlyEntityList{T}"/>.
    /// </summary>
    public object SyncRoot {
      get { return InnerIList.SyncRoot; }
    }

    bool IRaiseItemChangedEvents.RaisesItemChangedEvents {
      get { return ((IRaiseItemChangedEvents)InnerList).RaisesItemChangedEvents; }
    }

    /// <summary>
    /// Constructs an instance of the <see cref="ReadOnlyEntityList{T}"/> class.
    /// </summary>
    public ReadOnlyEntityList(EntityList<T> pList) {
      mInnerList = pList;
      mRaiseListChangedEvents = true;
      // The inner list holds this handler through a weak reference, so subscribing does not keep
      // the wrapper alive while the inner list lives on.
      mWeakListChangedHandler = new WeakEventHandler<ListChangedEventHandler, ListChangedEventArgs>(this.InnerList_ListChangedHandler, "ListChanged");
      // Subscribing before any event can arrive means binding clients see every change made to the
      // inner list after construction.
      InnerList.ListChanged += mWeakListChangedHandler;
    }

    private void InnerList_ListChangedHandler(object sender, ListChangedEventArgs e) {
      // The inner list's sender is passed on unchanged, so handlers receive the inner list, not
      // this wrapper, as the sender.
      if (RaiseListChangedEvents) {
        if (ListChanged != null)
          ListChanged(sender, e);
      }
    }

    /// <summary>
    /// Forces this entity list to be refetched from the associated <see cref="EntityManager"/>
    /// using the specified <see cref="MergeStrategy"/>.
    /// </summary>
    /// <param name="pMergeStrategy">
    /// Strategy for merging any results with current state.
    /// </param>
    public void ForceRefetch(MergeStrategy pMergeStrategy) {
      // Refetching replaces the inner list's contents and raises its change events, which reach
      // this wrapper's subscribers as well.
      InnerList.ForceRefetch(pMergeStrategy);
    }

    /// <summary>
    /// This method is used to indicated that a property should be included when listing
    /// all of the properities on the this object. For example, these descriptors are used
    /// when data binding to grids etc.
    /// </summary>
    /// <param name="pDescriptor">PropertyDescriptor to add.</param>
    /// <returns>True if the PropertyDescriptor was successfully added.</returns>
    public bool AddPropertyDescriptor(PropertyDescriptor pDescriptor) {
      return InnerList.AddPropertyDescriptor(pDescriptor);
    }

    /// <summary>
    /// This method is used to remove a PropertyDescriptor from the list of PropertyDescriptors.
    /// </summary>
    /// <param name="pDescriptor">PropertyDescriptor to remove.</param>
    public bool RemovePropertyDescriptor(PropertyDescriptor pDescriptor) {
      return InnerList.RemovePropertyDescriptor(pDescriptor);
    }
    /// <summary>
    /// Retrieves a <see cref="PropertyDescriptor"/> based on the specified property name.
    /// </summary>
    /// <param name="pPropertyPath">
    /// The name of the <see cref="PropertyDescriptor"/> to retrieve.
    /// </param>
    /// <returns>
    /// The <see cref="PropertyDescriptor"/> retrieved or null if no <see cref="PropertyDescriptor"/> with the specified name is found.
    /// </returns>
    public PropertyDescriptor GetPropertyDescriptor(string pPropertyPath) {
      return InnerList.GetPropertyDescriptor(pPropertyPath);
    }

    /// <summary>
    /// Returns the metadata that can be bound to DataTable.
    /// </summary>
    /// <param name="pListAccessors">An array of <see cref="PropertyDescriptor"/>.</param>
    /// <returns>Metadata for the generated DataTable</returns>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] pListAccessors) {
      return InnerList.GetItemProperties(pListAccessors);
    }

    /// <summary>
    /// Returns the name that can be used to bind to a <see cref="DataTable"/>.
    /// </summary>
    /// <param name="pListAccessors">An array of <see cref="PropertyDescriptor"/>.</param>
    /// <returns>A string containing the name of the <see cref="DataTable"/> that can be used to bind to.</returns>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public string GetListName(PropertyDescriptor[] pListAccessors) {
      return InnerList.GetListName(pListAccessors);
    }

    /// <summary>
    /// Sorts the list based on the specified <see cref="IComparer{T}"/>.
    /// </summary>
    public void ApplySort(IComparer<T> pComparer, bool pKeepListSorted) {
      // Sorting reorders the shared inner list, so the new order is also seen by any other views
      // of it.
      InnerList.ApplySort(pComparer, pKeepListSorted);
    }

    /// <summary>
    /// Sorts the list based on a <see cref="ListSortDirection"/>.
    /// </summary>
    /// <param name="pDirection">One of the <see cref="ListSortDirection"/> values.</param>
    public void ApplySort(ListSortDirection pDirection) {
      InnerList.ApplySort(pDirection);
    }

    /// <summary>
    /// Sorts the list on a property name, a <see cref="ListSortDirection"/>, and whether to keep the list sorted as items are added.
    /// </summary>
    public void ApplySort(string pPropertyName, ListSortDirection pDirection, bool pKeepListSorted) {
      InnerList.ApplySort(pPropertyName, pDirection, pKeepListSorted);
    }

    /// <summary>
    /// Sorts the list using the specified <see cref="PropertyDescriptor"/> and <see cref="ListSortDirection"/>.
    /// </summary>
    public void ApplySort(PropertyDescriptor pProperty, ListSortDirection pDirection, bool pKeepListSorted) {
      // The keep-sorted flag is passed on, so the inner list can keep its order as items are added.
      InnerList.ApplySort(pProperty, pDirection, pKeepListSorted);
    }

    /// <summary>
    /// Removes any enforced sort. The list does not need to be sorted before this method is
    /// called.
    /// </summary>
    public void RemoveSort() {
      InnerList.RemoveSort();
    }

    /// <summary>
    /// Unsubscribes the weak handler when the wrapper is collected; the null checks cover a
    /// constructor that failed before the handler was attached.
    /// </summary>
    ~ReadOnlyEntityList() {
      if (mWeakListChangedHandler != null) {
        if (InnerList != null)
          InnerList.ListChanged -= mWeakListChangedHandler;
        mWeakListChangedHandler = null;
      }
    }

    /// <summary>
    /// Indexes are built on the inner list, so they affect Find on every view of it.
    /// </summary>
    void IBindingList.AddIndex(PropertyDescriptor property) {
      InnerBindingList.AddIndex(property);
    }

    object IBindingList.AddNew() {
      throw new NotSupportedException("This collection is read-only");
    }

    void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction) {
      InnerList.ApplySort(property, direction);
    }

    int IBindingList.Find(PropertyDescriptor property, object key) {
      return InnerBindingList.Find(property, key);
    }

    void IBindingList.RemoveIndex(PropertyDescriptor property) {
      InnerBindingList.RemoveIndex(property);
    }

    /// <summary>
    /// Determines the index of a specific item in the <see cref="ReadOnlyEntityList{T}"/>.
    /// </summary>
    public int IndexOf(T item) {
      return InnerList.IndexOf(item);
    }

    /// <exclude/>
    public void Insert(int index, T item) {
      throw new NotSupportedException("This collection is read-only");
    }

    /// <exclude/>
    public void RemoveAt(int index) {
      throw new NotSupportedException("This collection is read-only");
    }

    /// <exclude/>
    public void Add(T item) {
      throw new NotSupportedException("This collection is read-only");
    }

    /// <summary>
    /// Determines whether the <see cref="ReadOnlyEntityList{T}"/> contains a specific element.
    /// </summary>
    public bool Contains(T item) {
      return InnerList.Contains(item);
    }

    /// <summary>
    /// Copies the entire <see cref="ReadOnlyEntityList{T}"/> to a compatible one-dimensional array, starting at the specified index of the target array.
    /// </summary>
    public void CopyTo(T[] array, int arrayIndex) {
      InnerList.CopyTo(array, arrayIndex);
    }

    /// <exclude/>
    public bool Remove(T item) {
      throw new NotSupportedException("This collection is read-only");
    }

    /// <exclude/>
    public void Clear() {
      throw new NotSupportedException("This collection is read-only");
    }

    /// <summary>
    /// Returns an enumerator that can iterate through the collection.
    /// </summary>
    public IEnumerator<T> GetEnumerator() {
      return InnerList.GetEnumerator();
    }

    int IList.Add(object value) {
      throw new NotSupportedException("This collection is read-only");
    }

    void IList.Clear() {
      throw new NotSupportedException("This collection is read-only");
    }

    bool IList.Contains(object value) {
      return InnerIList.Contains(value);
    }

    int IList.IndexOf(object value) {
      return InnerIList.IndexOf(value);
    }

    void IList.Insert(int index, object value) {
      throw new NotSupportedException("This collection is read-only");
    }

    void IList.Remove(object value) {
      throw new NotSupportedException("This collection is read-only");
    }

    void IList.RemoveAt(int index) {
      throw new NotSupportedException("This collection is read-only");
    }

    void ICollection.CopyTo(Array array, int index) {
      InnerIList.CopyTo(array, index);
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return InnerList.GetEnumerator();
    }
  }
}
