/*
 * Generic list of MetaBase items that forms one link in a parent chain: each item's Parent is the
 * list, the list's Parent points further up, and Root and MarkModified walk that chain to the top.
 * Adding or deleting items marks the tree modified, but only while the list is attached to
 * something that has a root.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// All MetaBase collections must implement IHasParent
  /// </summary>
  public class MetaBaseList<T> : BindableList<T>, IHasParent where T : MetaBase {
    IHasParent mParent;
    [XmlIgnore]
    public virtual IHasParent Parent {
      get { return mParent; }
      // Assigning a parent also points every current item at this list, which links items that
      // were added while no root existed.
      set {
        mParent = value;
        foreach (T metaBase in this) {
          metaBase.Parent = this;
        }
      }
    }

    protected override void OnListChanged(ListChangedEventArgs pArgs) {
      switch (pArgs.ListChangedType) {
        case ListChangedType.ItemAdded:
          T lMetaBase = this[pArgs.NewIndex];
          // Without a root, an added item is not parented here and nothing is marked; the Parent
          // setter links it later.
          if (Root != null) {
            lMetaBase.Parent = this;
            MarkModified();
          }
          break;
        case ListChangedType.ItemDeleted:
          if (Root != null) {
            MarkModified();
          }
          break;
      }
      base.OnListChanged(pArgs);
    }

    public virtual void Register(OrmRoot pRoot) {
      foreach (MetaBase metaBase in this) {
        metaBase.Register(pRoot);
      }
    }

    [XmlIgnore]
    public virtual OrmRoot Root {
      get {
        if (Parent == null) {
          return null;
        }
        return Parent.Root;
      }
    }

    public virtual void MarkModified() {
      if (Parent != null) {
        Parent.MarkModified();
      }
    }

    public bool NameExists(string pName) {
      foreach (T metaBase in this) {
        if (metaBase.UniqueName == pName) {
          return true;
        }
      }
      return false;
    }
  }
}
