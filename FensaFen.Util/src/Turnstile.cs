using System;
using System.Collections.Generic;
using System.Threading;

namespace FensaFen.Util {
  /// <summary>
  /// A re-entrancy guard: <c>using (turnstile.Handle) {...}</c> marks a block as running, and
  /// <see cref="InUse"/> tells code called from inside it.
  /// </summary>
  public class Turnstile {
    public bool InUse { get { return mCount > 0; } }

    /// <summary>Enters the turnstile; disposing the result leaves it.</summary>
    public IDisposable Handle {
      get {
        Interlocked.Increment(ref mCount);
        return new Exit(this);
      }
    }

    private class Exit : IDisposable {
      public Exit(Turnstile pOwner) { mOwner = pOwner; }
      public void Dispose() {
        if (mOwner != null) Interlocked.Decrement(ref mOwner.mCount);
        mOwner = null;
      }
      private Turnstile mOwner;
    }

    private int mCount;
  }

  /// <summary>
  /// A dictionary whose values are held weakly; an entry whose value was collected reads as missing.
  /// </summary>
  public class WeakRefDictionary<TKey, TValue> where TValue : class {
    public TValue this[TKey pKey] {
      get {
        TValue value;
        TryGetValue(pKey, out value);
        return value;
      }
      set { mMap[pKey] = new WeakReference(value); }
    }

    public bool TryGetValue(TKey pKey, out TValue pValue) {
      WeakReference weakRef;
      pValue = null;
      if (!mMap.TryGetValue(pKey, out weakRef)) return false;
      pValue = weakRef.Target as TValue;
      if (pValue != null) return true;
      mMap.Remove(pKey);
      return false;
    }

    public bool Remove(TKey pKey) { return mMap.Remove(pKey); }
    public int Count { get { return mMap.Count; } }

    private readonly Dictionary<TKey, WeakReference> mMap = new Dictionary<TKey, WeakReference>();
  }

  /// <summary>
  /// Turns ListChanged events off on a <see cref="BindableList{T}"/> for the life of a using block,
  /// then restores the previous setting.
  /// </summary>
  public sealed class RaiseListChangedEventsSuppresser<T> : IDisposable {
    public RaiseListChangedEventsSuppresser(BindableList<T> pList) {
      mList = pList;
      mOldValue = pList.RaiseListChangedEvents;
      pList.RaiseListChangedEvents = false;
    }
    public void Dispose() { mList.RaiseListChangedEvents = mOldValue; }

    private readonly BindableList<T> mList;
    private readonly bool mOldValue;
  }
}
