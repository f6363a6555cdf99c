using System;
using System.Collections;
using System.ComponentModel;

namespace FensaFen.UI.WinForms {

  ///<summary>
  /// NOT Documented
  ///</summary>
  public abstract class BindingDescriptorCollection : CollectionBase {
    ///<summary>
    /// NOT Documented
    ///</summary>
    protected abstract Type CollectionType { get; }
    /// <summary>
    /// NOT Documented
    /// </summary>
    public BindingDescriptor this[int pIndex] { get { return (BindingDescriptor)List[pIndex]; } }
    ///<summary>
    /// NOT Documented
    ///</summary>
    public event CollectionChangeEventHandler CollectionChanging;

    private Type mBoundType;
    ///<summary>
    /// Type of object that all BindingDescriptors in this collection relate to.
    ///</summary>
    public Type BoundType { get { return mBoundType; } }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public BindingDescriptorCollection() { }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public void AddRange(IList pDeclarations) {
      // Each item passes OnValidate. A wrong-typed element throws part way through, and the items
      // before it stay added.
      foreach (object item in pDeclarations)
        List.Add(item);
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public BindingDescriptor Get(string pPropertyPath) {
      // Returns the first descriptor whose path matches exactly (ordinal, case-sensitive), or null
      // when none matches.
      foreach (BindingDescriptor item in List) {
        if (item.ViewDescriptor.PropertyPath == pPropertyPath)
          return item;
      }
      return null;
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public BindingDescriptor GetByBindingName(string pBindingName, int pIndex) {
      // pIndex picks among descriptors sharing a binding name. With matches at positions 2, 5 and
      // 7, pIndex 1 returns the one at 5. Too few matches, or a negative pIndex, gives null.
      for (int i = 0; i < List.Count; i++) {
        BindingDescriptor item = (BindingDescriptor)List[i];
        if (item.ViewDescriptor.BindingName == pBindingName) {
          if (pIndex == 0)
            return item;
          pIndex--;
        }
      }
      return null;
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public int IndexOfBindingName(string pBindingName) {
      for (int i = 0; i < List.Count; i++) {
        BindingDescriptor item = (BindingDescriptor)List[i];
        if (item.ViewDescriptor.BindingName == pBindingName)
          return i;
      }
      return -1;
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    public int IndexOf(BindingDescriptor pBindingDescriptor) {
      int index = 0;
      foreach (BindingDescriptor item in List) {
        // Matching is by reference, so an equal but distinct descriptor is not found.
        if (item == pBindingDescriptor)
          return index;
        index++;
      }
      return -1;
    }

    #region protected and internal overrides/methods

    ///<summary>
    /// NOT Documented
    ///</summary>
    protected internal void SetBoundType(Type pType) {
      if (mBoundType != pType) {
        mBoundType = pType;
      }
    }

    ///<summary>
    /// NOT Documented
    ///</summary>
    protected virtual void OnCollectionChanging(CollectionChangeAction pAction, Object pItem) {
      if (this.CollectionChanging != null) {
        CollectionChangeEventArgs args = new CollectionChangeEventArgs(pAction, pItem);
        this.CollectionChanging(this, args);
      }
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    protected override void OnInsert(int pIndex, object pItem) {
      // CollectionBase calls OnInsert before the item is stored, so CollectionChanging handlers
      // still see the old contents.
      base.OnInsert(pIndex, pItem);
      OnCollectionChanging(CollectionChangeAction.Add, pItem);
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    protected override void OnClear() {
      base.OnClear();
      // Clear raises one Refresh with a null element rather than a Remove per item. It fires
      // before the items are gone.
      OnCollectionChanging(CollectionChangeAction.Refresh, null);
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    protected override void OnRemove(int pIndex, object pItem) {
      base.OnRemove(pIndex, pItem);
      OnCollectionChanging(CollectionChangeAction.Remove, pItem);
    }
    ///<summary>
    /// NOT Documented
    ///</summary>
    protected override void OnValidate(Object pItem) {
      base.OnValidate(pItem);
      // The base already throws ArgumentNullException for null. Any other item that is not a
      // CollectionType throws ArgumentException.
      if (!this.CollectionType.IsInstanceOfType(pItem))
        throw new ArgumentException("Invalid item type");
    }
    #endregion
  }
}
