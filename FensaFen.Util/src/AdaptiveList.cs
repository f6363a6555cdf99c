/*
 * Wraps an existing IList so data-binding controls see a configurable set of column descriptors
 * instead of the item type's own properties. Every IList member passes straight through to the
 * wrapped list, while ITypedList.GetItemProperties answers from a PropertyDescriptorList that is
 * built lazily for ItemType. Instances come only from the static Adapter factories, which fix the
 * item type through SetList. The Add and RemovePropertyDescriptor methods then edit that
 * descriptor list, which is either the one PropertyDescriptorList.Get returns for the type or a
 * private one, depending on UsesGlobalPropertyDescriptors.
 */
using System;
using System.Collections;
using System.ComponentModel;

namespace FensaFen.Util {

  /// <summary>Wrapper for a list, which can be associated with a Data Binding Control (e.g. DataGrid)
  /// in order to adapt the grid to display multiple nested properties of elements in a list as columns in the grid.
  /// </summary>
  [ToolboxItem(false)]
  public class AdaptiveList : Component, IAdaptiveList, ITypedList, IList {

    /// <summary>
    /// Element type the descriptors are built for. SetList always overwrites it; the InnerList
    /// setter fills it only while it is still null.
    /// </summary>
    private Type mItemType;
    private IList mInnerList;
    /// <summary>
    /// Cached descriptor list. Null means it has not been built yet, or that a change of
    /// UsesGlobalPropertyDescriptors discarded it.
    /// </summary>
    private PropertyDescriptorList mPropertyDescriptorList;
    private bool mUsesGlobalPropertyDescriptors;

    #region Public Properties
    [DefaultValueAttribute(null)]
    public Type ItemType {
      get { return mItemType; }
    }

    public PropertyDescriptorList PropertyDescriptors {
      get {
        // Built on first access, so a flag change made before any descriptor is read costs
        // nothing. The global list comes from PropertyDescriptorList.Get for ItemType; the private
        // one is a new instance built from ItemType alone.
        if (mPropertyDescriptorList == null) {
          if (UsesGlobalPropertyDescriptors) {
            mPropertyDescriptorList = PropertyDescriptorList.Get(ItemType);
          } else {
            mPropertyDescriptorList = new PropertyDescriptorList(ItemType);
          }
        }
        return mPropertyDescriptorList;
      }
    }

    public bool UsesGlobalPropertyDescriptors {
      get { return mUsesGlobalPropertyDescriptors; }
      set {
        // Dropping the cached list on a real change makes the next PropertyDescriptors read use
        // the other source. Descriptors added to the old list are not carried over.
        if (mUsesGlobalPropertyDescriptors != value) {
          mPropertyDescriptorList = null;
          mUsesGlobalPropertyDescriptors = value;
        }
      }
    }



    protected IList InnerList {
      get { return mInnerList; }
      set {
        // The new list's detected item type must be ItemType or a base of it. With ItemType
        // Customer, a list of object passes because object is assignable from Customer, while a
        // list typed to a Customer subclass throws. A list whose item type can't be detected is
        // accepted without a check, unless no ItemType is known yet.
        Type currentListType = ReflectionFns.GetListItemType(value);
        if (mItemType == null) {
          if (currentListType == null) {
            throw new ArgumentException(
              "The list wrapped by the AdaptiveList wrapper must contain at least one item or be a generic list or have a specified item type");
          }
          mItemType = currentListType;
        } else if (currentListType != null &&  !currentListType.IsAssignableFrom(mItemType)) {
          throw new ArgumentException(
              "The list wrapped by the AdaptiveList wrapper must contain items of type: " + mItemType);
        }
        mInnerList = value;
      }
    }
    #endregion

    #region IList Wrapper Public Properties

    public virtual object this[int pIndex] {
      get { return InnerList[pIndex]; }
      set { InnerList[pIndex] = value; }
    }

    public bool IsReadOnly {
      get { return InnerList.IsReadOnly; }
    }

    public bool IsFixedSize {
      get { return InnerList.IsFixedSize; }
    }

    public int Count {
      get {
        return InnerList.Count;
      }
    }

    public bool IsSynchronized {
      get { return InnerList.IsSynchronized; }
    }

    [Browsable(false)]
    public object SyncRoot {
      get { return InnerList.SyncRoot; }
    }

    #endregion

    #region Ctor and Factory Methods

    /// <summary>
    /// Private, so instances are created only by the Adapter factories, which call SetList.
    /// </summary>
    private AdaptiveList() { }

    /// <summary>Wraps any list (arrays, generic.IList's and IList's) with the given item type.</summary>
    /// <returns>An AdaptiveList</returns>
    public static AdaptiveList Adapter(IList pList, Type pItemType) {
      return new AdaptiveList().SetList(pList, pItemType);
    }

    public static AdaptiveList Adapter(IList pList) {
      Type currentListType = ReflectionFns.GetListItemType(pList);
      // Fails here rather than leaving ItemType null for the descriptor list to be built from.
      if (currentListType == null) {
        throw new ArgumentException("Unable to determine the item type of 'pList'");
      }
      return new AdaptiveList().SetList(pList, currentListType);
    }

    public static AdaptiveList Adapter(IList pList, bool pUsesGlobalPropertyDescriptors) {
      AdaptiveList adapterlist = AdaptiveList.Adapter(pList);
      // The descriptor list has not been built yet, so this only records which source the first
      // PropertyDescriptors read will use.
      adapterlist.UsesGlobalPropertyDescriptors = pUsesGlobalPropertyDescriptors;
      return adapterlist;
    }

    public AdaptiveList SetList(IList pList, Type pItemType) {
      // Sets the fields directly rather than through the InnerList setter, so pItemType always
      // replaces any earlier item type. The check below then requires the list's detected item
      // type, when there is one, to be pItemType or a base of it.
      mItemType = pItemType;
      mInnerList = pList;
      Type currentListType = ReflectionFns.GetListItemType(mInnerList);
      if (currentListType != null && !currentListType.IsAssignableFrom(mItemType)) {
        throw new ArgumentException(
            "The ItemType specified does not match the types contained in the list");
      }

      return this;
    }

    #endregion


    #region ITypedList Implementation

    [EditorBrowsable(EditorBrowsableState.Never)]
    public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] pListAccessors) {

      // No accessors means the control wants the top-level columns. Otherwise it is drilling into
      // a nested list, whose columns come from the shared descriptor list for the last accessor's
      // property type, not from this wrapper's own list.
      if (pListAccessors == null || pListAccessors.Length == 0) {
        return PropertyDescriptors.PropertyDescriptorCollection;
      }
      return PropertyDescriptorList.Get(pListAccessors[pListAccessors.Length - 1].PropertyType).PropertyDescriptorCollection;

    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public string GetListName(PropertyDescriptor[] pListAccessors) {
      // Gives the same name for every accessor path, since only the wrapper's own type is used.
      return GetType().FullName;
    }

    #endregion

    #region IAdaptiveList Implementation

    public bool AddPropertyDescriptor(string pPropertyName, string pPropertyPath) {
      return PropertyDescriptors.Add(pPropertyName, pPropertyPath);
    }

    public bool AddPropertyDescriptor(String pPropertyName, Type pComponentType, GetterDelegate pGetterDelegate, SetterDelegate pSetterDelegate) {
      return PropertyDescriptors.Add(pPropertyName, pComponentType, pGetterDelegate, pSetterDelegate);
    }

    public bool AddPropertyDescriptor(string pNestedPropertyPath) {
      return PropertyDescriptors.Add(pNestedPropertyPath);
    }

    public bool AddPropertyDescriptor(PropertyDescriptor pDescriptor) {
      return PropertyDescriptors.Add(pDescriptor);
    }

    public bool RemovePropertyDescriptor(string pNestedPropertyPath) {
      return PropertyDescriptors.Remove(pNestedPropertyPath);
    }

    public bool RemovePropertyDescriptor(PropertyDescriptor pDescriptor) {
      return PropertyDescriptors.Remove(pDescriptor);
    }

    public void RemoveAllPropertyDescriptors() {
      // Switches to a private list first, so Clear empties only this wrapper's descriptors and not
      // the list PropertyDescriptorList.Get hands out for ItemType.
      if (mUsesGlobalPropertyDescriptors) UsesGlobalPropertyDescriptors = false;
      PropertyDescriptors.Clear();
    }

    public PropertyDescriptor GetPropertyDescriptor(string pPropertyName) {
      return PropertyDescriptors.Find(pPropertyName);
    }

    #endregion

    #region IList Wrapper Implementation
    /// <summary>
    /// Each IList member below forwards unchanged to the wrapped list and leaves the descriptor
    /// list alone.
    /// </summary>
    public int Add(object pValue) {
      return InnerList.Add(pValue);
    }

    public void Clear() {
      InnerList.Clear();
    }

    public bool Contains(object pValue) {
      return InnerList.Contains(pValue);
    }

    public void CopyTo(object[] pArray, int pIndex) {
      InnerList.CopyTo(pArray, pIndex);
    }

    public int IndexOf(object pValue) {
      return InnerList.IndexOf(pValue);
    }

    public void Insert(int pIndex, object pValue) {
      InnerList.Insert(pIndex, pValue);
    }

    public void Remove(object pValue) {
      InnerList.Remove(pValue);
    }

    public void RemoveAt(int pIndex) {
      InnerList.RemoveAt(pIndex);
    }

    public void CopyTo(Array pArray, int pIndex) {
      InnerList.CopyTo(pArray, pIndex);
    }

    public IEnumerator GetEnumerator() {
      return InnerList.GetEnumerator();
    }
    #endregion

  }
}
