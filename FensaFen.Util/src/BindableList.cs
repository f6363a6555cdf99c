using System;
using System.Text;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace FensaFen.Util {

  /// <summary>
  /// A list which implements events that assist in databinding.
  /// </summary>
  [ToolboxItem(false)]
  public class BindableList<T> : BindingList<T>, IHasListManager, IAdaptiveList, ITypedList {

    /// <summary>
    /// Creates a new instance of <see cref="BindableList{T}"/>.
    /// </summary>
    public BindableList() {
      // Matches the field initializer; the shared descriptor list is still created lazily, on
      // first access to PropertyDescriptors.
      mUsesGlobalPropertyDescriptors = true;
    }

    /// <summary>
    /// Creates a new instance of <see cref="BindableList{T}"/>.
    /// </summary>
    /// <param name="pList">IEnumerable whose items are added to the instance being created.</param>
    public BindableList(IEnumerable<T> pList)
      : this() {
      // Events are off while the items are copied, so no per-item notifications are raised during
      // construction.
      RaiseListChangedEvents = false;
      AddRange(pList);
      RaiseListChangedEvents = true;

      // The copy is registered with the source list's manager. The field is set directly rather
      // than through ListManager, and this path passes false where the setter passes true.
      if (pList is IHasListManager) {
        mListManager = ((IHasListManager)pList).ListManager;
        if (mListManager != null) {
          mListManager.ManageList(this, false);
        }
      }
    }

    /// <summary>
    /// Creates a new instance of <see cref="BindableList{T}"/>
    /// with the given inner list. No events are registered on the given list or its items.
    /// </summary>
    /// <param name="pInnerList">Underlying <see cref="IList{T}"/> where items are stored.</param>
    /// <param name="pUsesGlobalPropertyDescriptors">Flag indicating whether the global type property
    /// descriptor cache should be used.</param>
    /// <remarks>NOTE: the given inner list is NOT copied, items are simply added to it.</remarks>
    protected BindableList( IList<T> pInnerList, bool pUsesGlobalPropertyDescriptors) : base(pInnerList) {
      // The field already starts true, so passing false here builds an instance-specific
      // descriptor list at once, while passing true changes nothing. The given list must be a
      // List<T>, or InnerList throws, and with it sorting and ToArray.
      UsesGlobalPropertyDescriptors = pUsesGlobalPropertyDescriptors;
    }

    #region Public Properties

    /// <summary>
    /// Returns the item type used by this list.
    /// </summary>
    [DefaultValue(null)]
    public Type ItemType {
      get { return typeof(T); }
    }

    /// <summary>
    /// Gets or sets the list manager for this list.
    /// </summary>
    public IListManager ListManager {
      get { return mListManager; }
      set {
        // The old manager is released before the new one is stored. Assigning the same manager
        // again unmanages the list and then manages it again, and assigning null only detaches it.
        if (mListManager != null) {
          mListManager.UnmanageList(this);
        }

        mListManager = value;

        if (value != null) {
          mListManager.ManageList(this, true);
        }
      }
    }

    /// <summary>Gets a property descriptor readonly collection.</summary>
    /// <value>The property descriptors.</value>
    public PropertyDescriptorList PropertyDescriptors {
      get {
        // With the global cache, every list of the same item type shares this object, so a
        // descriptor added through one list is visible to all of them.
        if (mPropertyDescriptorList == null) {
          if (UsesGlobalPropertyDescriptors) {
            mPropertyDescriptorList = PropertyDescriptorList.Get(ItemType);
          }
          else {
            mPropertyDescriptorList = new PropertyDescriptorList(ItemType);
          }
          // Kept in a field so that the finalizer can remove this exact handler.
          mWeakPropertyDescriptorListChangedHandler = new WeakEventHandler<ListChangedEventHandler, ListChangedEventArgs>
            (PropertyDescriptorsChangedHandler, "ListChanged");
          mPropertyDescriptorList.ListChanged += mWeakPropertyDescriptorListChangedHandler;
        }
        return mPropertyDescriptorList;
      }
    }



    /// <summary>
    /// Gets or sets a flag indicating whether to use the global property descriptor list (shared across all instances of the type)
    /// or an instance specific one.
    /// </summary>
    /// <value>Defaults to true.</value>
    public bool UsesGlobalPropertyDescriptors {
      get { return mUsesGlobalPropertyDescriptors; }
      set {
        // Changing the flag drops the cached list. Switching to instance-specific builds a new
        // list at once, and switching back to global leaves it to be fetched lazily.
        if (mUsesGlobalPropertyDescriptors != value) {
          if (mPropertyDescriptorList != null) {
            mPropertyDescriptorList.ListChanged -= mWeakPropertyDescriptorListChangedHandler;
          }
          mPropertyDescriptorList = null;
          mUsesGlobalPropertyDescriptors = value;
          if (!mUsesGlobalPropertyDescriptors) {
            // Read only for its side effect of creating the list and subscribing to its changes.
            var pd = PropertyDescriptors; // creates if necessary
          }
        }
      }
    }

    /// <summary>
    /// Indicates whether the list is sorted.
    /// </summary>
    public new bool IsSorted {
      get { return IsSortedCore; }
    }

    /// <summary>
    /// Indicates whether the sort should be kept when items are added or changed.
    /// </summary>
    public bool IsSortMaintained {
      get { return mIsSortMaintained; }
    }
    /// <summary>
    /// Indicates whether the list is sorted.
    /// </summary>
    protected override bool IsSortedCore {
      // Comparer sorts also store a description, with a null property, so they count as sorted
      // too.
      get { return (mListSortDescription != null); }
    }

    /// <summary>
    /// Returns the direction of the sort or ascending if list is unsorted.
    /// </summary>
    protected override ListSortDirection SortDirectionCore {
      get { return mListSortDescription == null ? ListSortDirection.Ascending : mListSortDescription.SortDirection; }
    }

    /// <summary>
    /// Returns the PropertyDescriptor of the sorted property or null if the list is unsorted.
    /// </summary>
    protected override PropertyDescriptor SortPropertyCore {
      get { return mListSortDescription == null ? null : mListSortDescription.PropertyDescriptor; }
    }

    /// <summary>
    /// Returns true since list can be sorted.
    /// </summary>
    protected override bool SupportsSortingCore {
      get { return true; }
    }

    /// <summary>
    /// Returns the underlying list where items are stored.
    /// </summary>
    protected List<T> InnerList {
      get {
        // Items is the list passed to the base constructor. The public constructors supply a
        // List<T>, but a different IList<T> given to the protected constructor makes this throw.
        var list = Items as List<T>;
        if (list == null) {
          throw new FensaFenException("Unable to cast internal binding list to List<T>");
        }
        return list;
      }
    }

    #endregion

    #region Protected Sub-classed Event Handlers

    /// <summary>
    /// Adds a new item to the list.
    /// </summary>
    /// <returns>The new item.</returns>
    protected override object AddNewCore() {
      // The base call appends through InsertItem, so the new item starts at the last index. That
      // index is kept so that a later insert or clear commits the item with EndNew first.
      var result = base.AddNewCore();
      mAddNewIndex = Items.Count - 1;
      return result;
    }

    /// <summary>
    /// Clears the inner list.
    /// </summary>
    protected override void ClearItems() {
      // turn off ListChangedEvents temporarily since we're going to send a reset instead.
      using (new RaiseListChangedEventsSuppresser<T>(this)) {
        // The pending add-new item is committed before the clear, so it does not refer to an index
        // that is about to disappear.
        if (mAddNewIndex >= 0) {
          EndNew(mAddNewIndex);
          mAddNewIndex = -1;
        }
        // Item handlers are detached first, so cleared items stop reporting property changes to
        // this list.
        foreach (var val in this) {
          RemovePropertyChangedHandler(val);
        }
        Items.Clear();
      }
      // Raised after the suppressed block, so listeners get a single Reset instead of one event
      // per item.
      OnListChanged(ResetEventArgs);
    }

    /// <summary>
    /// Inserts the item into the list.
    /// </summary>
    /// <param name="index">Index to insert at.</param>
    /// <param name="item">Item to insert.</param>
    protected override void InsertItem(int index, T item) {
      if (mAddNewIndex >= 0) {
        EndNew(mAddNewIndex);
        mAddNewIndex = -1;
      }
      // When the sort is maintained, OnListChanged resorts the list and replaces this ItemAdded
      // with a Reset, so the index is only reported for unsorted lists.
      AddPropertyChangedHandler(item);
      Items.Insert(index, item);
      OnListChanged(new ListChangedEventArgs(ListChangedType.ItemAdded, index));
    }

    /// <summary>
    /// Removes the item from the list at the given index.
    /// </summary>
    /// <param name="index">Index where item lives.</param>
    protected override void RemoveItem(int index) {
      // Detached while the index still points at the item. Deletions never trigger a resort.
      RemovePropertyChangedHandler(this[index]);
      Items.RemoveAt(index);
      OnListChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
    }

    /// <summary>
    /// Sets the item at the given index to the given item.
    /// </summary>
    /// <param name="index">Index where item lives.</param>
    /// <param name="item">Item to set.</param>
    protected override void SetItem(int index, T item) {
      // With a property sort, the ItemChanged raised here carries no descriptor, so replacing an
      // item does not resort the list. A comparer sort does resort.
      RemovePropertyChangedHandler(this[index]);
      AddPropertyChangedHandler(item);
      Items[index] = item;
      OnListChanged(new ListChangedEventArgs(ListChangedType.ItemChanged, index));
    }

    /// <summary>
    /// Fires the ListChanged event.
    /// </summary>
    /// <remarks>If <see cref="IsSortMaintained"/> is true then
    /// the list will be resorted after certain operations that affect the sort (e.g. add, change).</remarks>
    protected override void OnListChanged(ListChangedEventArgs pArgs) {
      // While events are suppressed, maintained sorts are not reapplied either. This is why
      // AddRange only resorts once, on its final Reset.
      if (!RaiseListChangedEvents) {
        return;
      }

      if (mIsSortMaintained && OperationAffectsSort(pArgs.ListChangedType, pArgs.PropertyDescriptor)) {
        if (mIsSortMaintained) {
          // suppress firing the event 2 times (for the Sort itself and below)
          using (new RaiseListChangedEventsSuppresser<T>(this)) {
            // The description is cleared so that ApplySortCore's "already sorted the same way"
            // check does not skip the resort. ApplySortCore stores it again, and a null property
            // makes it use the comparer.
            var desc = mListSortDescription;
            mListSortDescription = null;
            ApplySort(desc.PropertyDescriptor, desc.SortDirection);
          }
          // The resort makes the original index meaningless, so listeners get a Reset instead.
          pArgs = new ListChangedEventArgs(ListChangedType.Reset, 0);
        }
        else {
          mListSortDescription = null;
        }
      }
      base.OnListChanged(pArgs);
    }

    /// <summary>
    /// Searches for the index of the item that has the specified property descriptor with the specified value.
    /// </summary>
    /// <param name="pProperty">The <see cref="PropertyDescriptor"/> to search for.</param>
    /// <param name="pKey">The value of the <see cref="PropertyDescriptor"/> to match.</param>
    /// <returns>The index of the item that matches the property descriptor and contains the specified value.</returns>
    protected override int FindCore(PropertyDescriptor pProperty, object pKey) {
      // pProperty must not be null. On object, == compares references, so boxed values match only
      // through Equals, and a null key matches an item whose property value is null.
      for (var i = 0; i < Items.Count; i++) {
        var item = pProperty.GetValue(Items[i]);
        if (item == pKey || (item != null && item.Equals(pKey))) {
          return i;
        }
      }
      return -1;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Returns the first element of the sequence that satisfies a condition or a default value if no such element is found.
    /// </summary>
    /// <param name="pMatch">The predicate to check against.</param>
    /// <returns>The first element or the default value.</returns>
    public T Find(Predicate<T> pMatch) {
      // default(T) is also returned when the matching item is itself null or the default value, so
      // the two cases look the same.
      foreach (var item in Items) {
        if (pMatch(item)) {
          return item;
        }
      }
      return default(T);
    }

    /// <summary>
    /// Retrieves all the elements that match the conditions defined by the specified predicate.
    /// </summary>
    /// <param name="pMatch">The predicate to check against.</param>
    /// <returns>A list of items that match.</returns>
    public List<T> FindAll(Predicate<T> pMatch) {
      // The returned list is a new copy, so changing it does not affect this list.
      var result = new List<T>();
      foreach (var item in Items) {
        if (pMatch(item)) {
          result.Add(item);
        }
      }
      return result;
    }

    #endregion

    #region Interface Implementations

    #region ITypedList

    /// <exclude/>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] pListAccessors) {
      // Let's see if we can figure out what type of object we're dealing with here
      if (pListAccessors == null || pListAccessors.Length == 0) {
        // We don't know what's coming here so we just return our type properties
        return PropertyDescriptors.PropertyDescriptorCollection;
      }
      // We do know the to-be-bound-to object type but the type descriptor doesn't so we'll figure out the true item type ourselves
      var lastAccessor = pListAccessors[pListAccessors.Length - 1];
      var propType = lastAccessor.PropertyType;
      // A generic list takes its first type argument as the item type; List<string>, for example,
      // gives string.
      if (typeof(System.Collections.IList).IsAssignableFrom(propType) && propType.IsGenericType) {
        // It's a typed IList - e.g. Collection<T>, List<T>, BindingList<T>, etc
        propType = propType.GetGenericArguments()[0];
      }
      else if (typeof(System.Collections.IList).IsAssignableFrom(propType) || typeof(ITypedList).IsAssignableFrom(propType)) {
        // It's a non-generic list (e.g. ArrayList) or an ITypedList whose type-specific PropertyDescriptors don't work
        // so we need to do some figurin'
        try {
          // Walks the accessor chain from this list. Any exception falls through to the catch, and
          // the accessor's declared type is then used.
          object item = this;
          foreach (var accesor in pListAccessors) {
            item = accesor.GetValue(item);
          }
          if (item is ITypedList) {
            return ((ITypedList)item).GetItemProperties(null);
          }
          else {
            // When no item type can be found, propType stays the declared property type.
            var type = ReflectionFns.GetListItemType(item);
            if (type != null) {
              propType = type;
            }
          }
        }
        catch {
          // reflective binding couldn't be resolved 
        }
      }
      // else we're dealin' in our little ol' type, yessirree
      // we can just return our relfection pd's
      return PropertyDescriptorList.Get(propType).PropertyDescriptorCollection;
    }

    /// <exclude/>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public string GetListName(PropertyDescriptor[] pListAccessors) {
      // The name depends only on the runtime type, not on the accessors. A type named A.B.C gives
      // "A_B_C".
      return GetType().FullName.Replace(".", "_");
    }

    #endregion 


    #endregion Interface Implementations

    /// <summary>
    /// Turns changes in the descriptor list into PropertyDescriptor events on this list. Deleted
    /// carries no descriptor, because it is already gone from the list. Anything else becomes a
    /// Reset, which resorts the list if the sort is maintained.
    /// </summary>
    private void PropertyDescriptorsChangedHandler(object pSender, ListChangedEventArgs pArgs) {
      PropertyDescriptor pd;
      ListChangedType changeType;
      if (pArgs.ListChangedType == ListChangedType.ItemAdded) {
        pd = mPropertyDescriptorList[pArgs.NewIndex];
        changeType = ListChangedType.PropertyDescriptorAdded;
      }
      else if (pArgs.ListChangedType == ListChangedType.ItemDeleted) {
        pd = null;
        changeType = ListChangedType.PropertyDescriptorDeleted;
      }
      else if (pArgs.ListChangedType == ListChangedType.ItemChanged) {
        pd = mPropertyDescriptorList[pArgs.NewIndex];
        changeType = ListChangedType.PropertyDescriptorChanged;
      }
      else {
        pd = null;
        changeType = ListChangedType.Reset;
      }
      OnListChanged(new ListChangedEventArgs(changeType, pd));
    }

    #region IHasAddedProperties properties

    /// <summary>
    /// Adds the given property descriptor to this binding list.
    /// </summary>
    /// <param name="pPropertyName">Name of the property to add.</param>
    /// <param name="pPropertyPath">Property path of property to add.</param>
    /// <returns>True if it was added, false if the path was not valid.</returns>
    /// <remarks>Added properties have equal standing to real properties for binding purposes.</remarks>
    public bool AddPropertyDescriptor(string pPropertyName, string pPropertyPath) {
      // All descriptor methods work on PropertyDescriptors; with the global cache, their changes
      // reach every list of the same item type.
      return PropertyDescriptors.Add(pPropertyName, pPropertyPath);
    }
    /// <summary>
    /// Adds a property descriptor to this binding list.
    /// </summary>
    public bool AddPropertyDescriptor(string pNestedPropertyPath) {
      return PropertyDescriptors.Add(pNestedPropertyPath);
    }

    /// <summary>
    /// Adds the given property descriptor to this binding list.
    /// </summary>
    /// <remarks>Added properties have equal standing to real properties for binding purposes.</remarks>
    public bool AddPropertyDescriptor(string pPropertyName, Type pComponentType, GetterDelegate pGetterDelegate,
      SetterDelegate pSetterDelegate) {
      return PropertyDescriptors.Add(pPropertyName, pComponentType, pGetterDelegate, pSetterDelegate);
    }

    /// <summary>
    /// Adds a property descriptor to this binding list.
    /// </summary>
    /// <remarks>Added properties have equal standing to real properties for binding purposes.</remarks>
    public bool AddPropertyDescriptor(PropertyDescriptor pDescriptor) {
      return PropertyDescriptors.Add(pDescriptor);
    }

    /// <summary>
    /// Removes a property descriptor from this binding list.
    /// </summary>
    public bool RemovePropertyDescriptor(string pNestedPropertyPath) {
      return PropertyDescriptors.Remove(pNestedPropertyPath);
    }

    /// <summary>
    /// Removes a property descriptor from this binding list.
    /// </summary>
    public bool RemovePropertyDescriptor(PropertyDescriptor pDescriptor) {
      return PropertyDescriptors.Remove(pDescriptor);
    }
    /// <summary>
    /// Finds a property descriptor given its path.
    /// </summary>
    public PropertyDescriptor GetPropertyDescriptor(string pPropertyPath) {
      return PropertyDescriptors.Find(pPropertyPath);
    }
    #endregion

    #region Sorting

    /// <summary>
    /// Applies the given <see cref="IComparer{T}"/> to the list.
    /// </summary>
    /// <param name="pComparer">Comparer to sort with.</param>
    /// <param name="pKeepListSorted">Whether to keep the list sorted as items are added.</param>
    /// <remarks>Sort uses the <see cref="IComparer{T}"/> supplied.</remarks>
    public void ApplySort(IComparer<T> pComparer, bool pKeepListSorted) {
      // Comparers are compared by reference. Passing the current comparer again does nothing, even
      // when pKeepListSorted differs.
      if (pComparer != mSortComparer) {
        mIsSortMaintained = pKeepListSorted;
        mSortComparer = pComparer;
        // Cleared so that ApplySortCore does not skip the sort as already applied; the null
        // property then selects the comparer.
        mListSortDescription = null;
        ApplySort(null, ListSortDirection.Ascending);
      }
    }

    /// <summary>
    /// Applies the given <see cref="ListSortDirection"/> to the list.
    /// </summary>
    /// <param name="pDirection">Direction of sort.</param>
    /// <remarks>Sort uses the internal IComparable implementation <see cref="PropertyComparer{T}"/>.</remarks>
    public void ApplySort(ListSortDirection pDirection) {
      // This also turns sort maintenance off. If a comparer is set, it is used and the direction
      // has no effect on the order.
      ApplySort((PropertyDescriptor)null, pDirection, false);
    }


    /// <summary>
    /// Applies a sort to the list based on the given values.
    /// </summary>
    /// <param name="pPropertyName">Name of the <see cref="PropertyDescriptor"/> to sort by.</param>
    /// <param name="pDirection">Direction of sort.</param>
    /// <param name="pKeepListSorted">Whether to keep the list sorted as items are added.</param>
    /// <remarks>The default value is to sort on the object itself.</remarks>
    public void ApplySort(string pPropertyName, ListSortDirection pDirection, bool pKeepListSorted) {

      // The flag is set even when the sort below turns out to be already applied and is skipped.
      mIsSortMaintained = pKeepListSorted;

      PropertyDescriptor pd;
      if (string.IsNullOrEmpty(pPropertyName) || pPropertyName == "__Self") {
        pd = PropertyDescriptorFns.GetSelfPropertyDescriptor(typeof(T));
      }
      else {
        pd = GetPropertyDescriptor(pPropertyName);

        // try to add if it's not there already 
        if (pd == null) {
          // An unknown name is added as a nested path. If it still cannot be resolved, pd stays
          // null and the sort falls back to the comparer or to the item itself.
          AddPropertyDescriptor(pPropertyName);
          pd = GetPropertyDescriptor(pPropertyName);
        }
      }

      ApplySort(pd, pDirection);

    }

    /// <summary>
    /// Applies a sort to the list based on the given values.
    /// </summary>
    /// <param name="pProperty"><see cref="PropertyDescriptor"/> to sort by.</param>
    /// <param name="pDirection">Direction of sort.</param>
    /// <param name="pKeepListSorted">Whether to keep the list sorted as items are added.</param>
    public void ApplySort(PropertyDescriptor pProperty, ListSortDirection pDirection, bool pKeepListSorted) {
      mIsSortMaintained = pKeepListSorted;
      ApplySort(pProperty, pDirection);
    }

    /// <summary>
    /// Applies a sort to the list based on the given values.
    /// </summary>
    /// <param name="pProperty"><see cref="PropertyDescriptor"/> to sort by.</param>
    /// <param name="pDirection">Direction of sort.</param>
    public void ApplySort(PropertyDescriptor pProperty, ListSortDirection pDirection) {
      ((IBindingList)this).ApplySort(pProperty, pDirection);
    }

    /// <summary>
    /// Removes any sort currently applied to this <see cref="BindableList{T}"/>.
    /// </summary>
    public void RemoveSort() {
      ((IBindingList)this).RemoveSort();
    }

    /// <summary>
    /// Removes any sort currently applied to this <see cref="BindableList{T}"/>.
    /// </summary>
    protected override void RemoveSortCore() {
      // Items keep their current order, and nothing is raised here.
      mListSortDescription = null;
      mSortComparer = null;
      mIsSortMaintained = false;
    }
    /// <summary>
    /// Applies the given property and sort direction to the list.
    /// </summary>
    /// <param name="pProperty">Property to sort by.</param>
    /// <param name="pDirection">Direction to sort by.</param>
    protected override void ApplySortCore(PropertyDescriptor pProperty, ListSortDirection pDirection) {

      if (pProperty == null && mSortComparer == null) {
        pProperty = PropertyDescriptorFns.GetSelfPropertyDescriptor(typeof(T)); // sort on the object itself
      }

      // Descriptors are compared by reference. A comparer sort stores a null property, so
      // reapplying it with the same direction returns here unless the description was cleared
      // first.
      if (IsSortedCore && pProperty == SortPropertyCore && pDirection == SortDirectionCore) {
        return;
      }

      // While the turnstile is held, OperationAffectsSort returns false, so the Reset raised below
      // cannot trigger another sort.
      using (mSortingTurnstile.Handle) {
        if (pProperty != null) {
          // A property sort discards any comparer, so a later null-property sort goes back to
          // sorting on the item itself.
          mSortComparer = null;
          InnerList.Sort(new PropertyComparer<T>(pProperty, pDirection));
        }
        else {
          InnerList.Sort(mSortComparer);
        }

        mListSortDescription = new ListSortDescription(pProperty, pDirection);
        OnListChanged(ResetEventArgs);
      }
    }

    #endregion

    #region Range Operations

    /// <summary>
    /// Adds the elements of a collection to the <see cref="BindableList{T}"/>.
    /// </summary>
    /// <param name="pValues">The collection whose elements should be added to the <see cref="BindableList{T}"/>.</param>
    public void AddRange(IEnumerable<T> pValues) {
      // turn off ListChangedEvents temporarily since we're going to send a reset instead.
      using (new RaiseListChangedEventsSuppresser<T>(this)) {
        // base.Add goes through InsertItem, so item handlers are attached; only the per-item
        // events are held back.
        foreach (T item in new IterIsolate(pValues)) {
          base.Add(item);
        }
      }
      OnListChanged(ResetEventArgs);
    }

    /// <summary>
    /// Removes a range of elements from the <see cref="BindableList{T}"/>.
    /// </summary>
    /// <param name="pIndex">The zero-based starting index of the range of elements to remove.</param>
    /// <param name="pCount">The number of elements to remove.</param>
    public void RemoveRange(int pIndex, int pCount) {
      // turn off ListChangedEvents temporarily since we're going to send a reset instead.
      using (new RaiseListChangedEventsSuppresser<T>(this)) {
        // Always removes at the same index, because later items shift down after each removal.
        // Removing from index 2 with a count of 3 on a four-item list removes two items and then
        // stops. A count of zero or less removes nothing.
        for (var i = 0; i < pCount; i++) {
          if (pIndex >= Items.Count) {
            break;
          }

          RemoveAt(pIndex);
        }
      }
      OnListChanged(ResetEventArgs);
    }


    /// <summary>
    /// Replaces all items in the list with the given <see cref="IEnumerable{T}"/>.
    /// </summary>
    /// <param name="pValues">The collection whose elements should replace the current contents of the <see cref="BindableList{T}"/>.</param>
    public void ReplaceRange(IEnumerable<T> pValues) {
      // turn off ListChangedEvents temporarily since we're going to send a reset instead.
      using (new RaiseListChangedEventsSuppresser<T>(this)) {
        // The Resets that Clear and AddRange send fall inside the suppressed block; only the one
        // after it is meant for listeners.
        this.Clear();
        AddRange(pValues);
      }

      OnListChanged(ResetEventArgs);
    }

    #endregion

    #region Other Methods

    /// <summary>
    /// Resets the item at the given ordinal position.
    /// </summary>
    /// <param name="pItem">The item to reset.</param>
    public virtual void ResetItem(T pItem) {
      // Only the first equal item is reset; an item that is not in the list is ignored.
      var index = IndexOf(pItem);
      if (index != -1) {
        ResetItem(index);
      }
    }

    /// <summary>
    /// Returns an array of items in the collection.
    /// </summary>
    /// <returns>An array of items.</returns>
    public T[] ToArray() {
      // Returns a copy, so later changes to the list do not affect the array.
      return InnerList.ToArray();
    }
    #endregion

    #region Private Methods

    private void AddPropertyChangedHandler(T pItem) {
      // One handler object is reused for every item, so the removal in
      // RemovePropertyChangedHandler matches the addition. Items that do not implement
      // INotifyPropertyChanged are never observed.
      if (mWeakPropertyChangedHandler == null) {
        mWeakPropertyChangedHandler = new PropertyChangedWeakEventHandler(PropertyChangedHandler);
      }
      if (pItem is INotifyPropertyChanged) {
        ((INotifyPropertyChanged)pItem).PropertyChanged += mWeakPropertyChangedHandler;
      }
    }

    private void RemovePropertyChangedHandler(T pItem) {
      if (pItem is INotifyPropertyChanged) {
        ((INotifyPropertyChanged)pItem).PropertyChanged -= mWeakPropertyChangedHandler;
      }
    }

    private void PropertyChangedHandler(object pSender, PropertyChangedEventArgs pArgs) {
      var item = (T)pSender;
      if (item != null) {
        // Only the first occurrence of an item listed more than once is reported. If Find returns
        // null, a list sorted by a property is not resorted for this change.
        var index = Items.IndexOf(item);
        if (index != -1) {
          var pd = PropertyDescriptors.Find(pArgs.PropertyName);
          OnListChanged(new ListChangedEventArgs(ListChangedType.ItemChanged, index, pd));
        }
      }
    }

    private bool IsIComparable(Type pType) {
      // Enums implement IComparable but we ignore and treat as a ValueType
      return !pType.IsEnum && typeof(IComparable).IsAssignableFrom(pType);
    }

    private bool OperationAffectsSort(ListChangedType pOperation, PropertyDescriptor pPropertyChangedPropertyDescriptor) {
      // Changes raised by the sort itself never count, which prevents resorting from inside a
      // sort.
      if (mSortingTurnstile.InUse) {
        return false;
      }

      // Additions always count. Changes count under a comparer sort, or when the changed property
      // has the same name as the sort property. Moves and Resets count too, while deletions and
      // descriptor changes never do.
      switch (pOperation) {
        case ListChangedType.ItemAdded:
          return true;
        case ListChangedType.ItemChanged:
          if (mListSortDescription.PropertyDescriptor == null) return true;
          if (pPropertyChangedPropertyDescriptor != null && 
            pPropertyChangedPropertyDescriptor.Name == mListSortDescription.PropertyDescriptor.Name) return true;
          break;
      }

      return pOperation == ListChangedType.ItemMoved
        || pOperation == ListChangedType.Reset;
    }

    #endregion Private Methods

    #region Internal

    internal string DebuggerDisplayString() {
      var sb = new StringBuilder();
      sb.Append('{');
      var first = true;
      foreach (var item in this) {
        // The limit is checked before each item is appended, so the text can pass 250 characters
        // by the length of one item.
        if (sb.Length >= 250) {
          sb.Append(",...");
          break;
        }

        if (!first) sb.Append(',');

        if (item == null) {
          sb.Append("null");
        }
        else {
          sb.Append(item.ToString());
        }
        first = false;

      }
      sb.Append('}');
      return sb.ToString();
    }

    #endregion

    #region Private fields

    /// <summary>
    /// Detaches from the items and from the descriptor list, which can outlive this list when the
    /// global cache is used.
    /// </summary>
    ~BindableList() {
      foreach (var item in this) {
        RemovePropertyChangedHandler(item);
      }
      if (mPropertyDescriptorList != null) {
        mPropertyDescriptorList.ListChanged -= mWeakPropertyDescriptorListChangedHandler;
      }
    }

    /// <summary>
    /// We use this to turn on and off our sorting.
    /// </summary>
    private Turnstile mSortingTurnstile = new Turnstile();
    /// <summary>
    /// One instance is shared by every list for all resets, with NewIndex -1.
    /// </summary>
    protected static readonly ListChangedEventArgs ResetEventArgs = new ListChangedEventArgs(ListChangedType.Reset, -1);
    private ListSortDescription mListSortDescription;
    private bool mIsSortMaintained;
    private IComparer<T> mSortComparer;
    private IListManager mListManager;
    private PropertyChangedWeakEventHandler mWeakPropertyChangedHandler;
    private WeakEventHandler<ListChangedEventHandler, ListChangedEventArgs> mWeakPropertyDescriptorListChangedHandler;
    private PropertyDescriptorList mPropertyDescriptorList;
    /// <summary>
    /// -1 means no add-new item is pending.
    /// </summary>
    private int mAddNewIndex = -1;
    private bool mUsesGlobalPropertyDescriptors = true;

    #endregion

  }
}
