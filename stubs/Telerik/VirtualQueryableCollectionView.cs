// Stand-in for Telerik.Windows.Data.VirtualQueryableCollectionView<T>: a list of VirtualItemCount
// slots that asks for items (ItemsLoading, LoadSize at a time) when an unloaded slot is read and
// takes them through Load.
namespace Telerik.Windows.Data {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Collections.Specialized;

  /// <summary>Stand-in: which items the view asks for.</summary>
  public class VirtualQueryableCollectionViewItemsLoadingEventArgs : EventArgs {
    public VirtualQueryableCollectionViewItemsLoadingEventArgs(int startIndex, int itemCount) {
      StartIndex = startIndex;
      ItemCount = itemCount;
    }

    public int StartIndex { get; private set; }
    public int ItemCount { get; private set; }
  }

  /// <summary>Stand-in: a virtualised view whose items are loaded on demand.</summary>
  public class VirtualQueryableCollectionView<T> : IEnumerable, INotifyCollectionChanged {
    readonly List<T> _items = new List<T>();
    readonly List<bool> _loaded = new List<bool>();
    readonly HashSet<int> _requested = new HashSet<int>();

    public event EventHandler<VirtualQueryableCollectionViewItemsLoadingEventArgs> ItemsLoading;
    public event NotifyCollectionChangedEventHandler CollectionChanged;

    /// <summary>How many items one ItemsLoading asks for.</summary>
    public int LoadSize { get; set; }

    /// <summary>How many items the view holds, loaded or not.</summary>
    public int VirtualItemCount {
      get { return _items.Count; }
      set {
        while (_items.Count < value) { _items.Add(default(T)); _loaded.Add(false); }
        if (_items.Count > value) { _items.RemoveRange(value, _items.Count - value); _loaded.RemoveRange(value, _loaded.Count - value); }
        OnReset();
      }
    }

    /// <summary>The item at index; default(T) until loaded, when reading it asks for its block.</summary>
    public T this[int index] {
      get {
        if (!_loaded[index]) {
          var start = LoadSize > 0 ? index / LoadSize * LoadSize : index;
          var handler = ItemsLoading;
          if (handler != null && _requested.Add(start)) {
            handler(this, new VirtualQueryableCollectionViewItemsLoadingEventArgs(start, Math.Min(Math.Max(LoadSize, 1), _items.Count - start)));
          }
        }
        return _items[index];
      }
    }

    /// <summary>Puts the items into the slots from startIndex on.</summary>
    public void Load(int startIndex, IEnumerable<T> items) {
      var i = startIndex;
      foreach (var item in items) {
        if (i >= _items.Count) break;
        _items[i] = item;
        _loaded[i++] = true;
      }
      OnReset();
    }

    public IEnumerator GetEnumerator() {
      return _items.GetEnumerator();
    }

    void OnReset() {
      var handler = CollectionChanged;
      if (handler != null) handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
  }
}
