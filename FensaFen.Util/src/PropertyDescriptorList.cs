using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace FensaFen.Util {
  /// <summary>
  /// The property descriptors a binding sees for one item type: the type's own properties plus
  /// any added ones (nested property paths, delegates). <see cref="Get"/> hands out one shared list
  /// per type; changes raise <see cref="ListChanged"/>.
  /// </summary>
  public class PropertyDescriptorList {

    public static PropertyDescriptorList Get(Type pType) {
      lock (msMap) {
        PropertyDescriptorList result;
        if (!msMap.TryGetValue(pType, out result)) {
          result = new PropertyDescriptorList(pType);
          msMap[pType] = result;
        }
        return result;
      }
    }

    public PropertyDescriptorList(Type pType) {
      mType = pType;
      foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(pType)) {
        var browsable = pd.Attributes[typeof(BindingBrowsableAttribute)] as BindingBrowsableAttribute;
        if (browsable != null && !browsable.IsBrowsable) continue;
        mDescriptors.Add(pd);
      }
    }

    public event ListChangedEventHandler ListChanged;

    public Type ItemType { get { return mType; } }
    public int Count { get { return mDescriptors.Count; } }
    public string Version { get { return mVersion.ToString(); } }
    public PropertyDescriptor this[int pIndex] { get { return mDescriptors[pIndex]; } }

    public PropertyDescriptorCollection PropertyDescriptorCollection {
      get {
        if (mCollection == null) mCollection = new PropertyDescriptorCollection(mDescriptors.ToArray(), true);
        return mCollection;
      }
    }

    /// <summary>Adds a descriptor for a nested property path, named by its binding name.</summary>
    public bool Add(string pNestedPropertyPath) {
      return Add(PropertyDescriptorFns.GetBindingName(pNestedPropertyPath), pNestedPropertyPath);
    }

    /// <summary>Adds a descriptor with the given name for a property path; false if the name is taken or the path invalid.</summary>
    public bool Add(string pPropertyName, string pPropertyPath) {
      if (Find(pPropertyName) != null) return false;
      AdaptedPropertyDescriptor pd;
      try {
        pd = new AdaptedPropertyDescriptor(pPropertyName, mType, pPropertyPath);
      } catch (Exception e) {
        TraceFns.WriteLine("Unable to add property path '" + pPropertyPath + "' to " + mType + ": " + e.Message);
        return false;
      }
      return Add(pd);
    }

    public bool Add(string pPropertyName, Type pComponentType, GetterDelegate pGetterDelegate, SetterDelegate pSetterDelegate) {
      if (Find(pPropertyName) != null) return false;
      return Add(new AdaptedPropertyDescriptor(pPropertyName, pComponentType, null, pGetterDelegate, pSetterDelegate));
    }

    public bool Add(PropertyDescriptor pDescriptor) {
      if (pDescriptor == null || mDescriptors.Contains(pDescriptor) || FindByName(pDescriptor.Name) != null) return false;
      mDescriptors.Add(pDescriptor);
      OnChanged(new ListChangedEventArgs(ListChangedType.ItemAdded, mDescriptors.Count - 1));
      return true;
    }

    public bool Remove(string pNestedPropertyPath) {
      return Remove(Find(pNestedPropertyPath));
    }

    public bool Remove(PropertyDescriptor pDescriptor) {
      var index = pDescriptor == null ? -1 : mDescriptors.IndexOf(pDescriptor);
      if (index < 0) return false;
      mDescriptors.RemoveAt(index);
      OnChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
      return true;
    }

    public void Clear() {
      mDescriptors.Clear();
      OnChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
    }

    /// <summary>Finds a descriptor by its name, or by the binding name of a property path.</summary>
    public PropertyDescriptor Find(string pPropertyPath) {
      if (String.IsNullOrEmpty(pPropertyPath)) return null;
      return FindByName(pPropertyPath) ?? FindByName(PropertyDescriptorFns.GetBindingName(pPropertyPath));
    }

    private PropertyDescriptor FindByName(string pName) {
      foreach (var pd in mDescriptors) {
        if (pd.Name == pName) return pd;
      }
      return null;
    }

    private void OnChanged(ListChangedEventArgs pArgs) {
      mCollection = null;
      mVersion++;
      var handler = ListChanged;
      if (handler != null) handler(this, pArgs);
    }

    private static readonly Dictionary<Type, PropertyDescriptorList> msMap = new Dictionary<Type, PropertyDescriptorList>();
    private readonly Type mType;
    private readonly List<PropertyDescriptor> mDescriptors = new List<PropertyDescriptor>();
    private PropertyDescriptorCollection mCollection;
    private int mVersion;
  }

  /// <summary>
  /// Helpers that find property descriptors for a type and a (nested) property path.
  /// </summary>
  public static class PropertyDescriptorFns {

    /// <summary>The name a binding uses for a property path: the path with '.' replaced by '_'.</summary>
    public static string GetBindingName(string pPropertyPath) {
      return pPropertyPath == null ? null : pPropertyPath.Replace('.', '_');
    }

    /// <summary>A descriptor whose value is the item itself.</summary>
    public static PropertyDescriptor GetSelfPropertyDescriptor(Type pType) {
      return AdaptedPropertyDescriptor.Get(pType);
    }

    /// <summary>The descriptor for a property or a nested property path of the type; null if there is none.</summary>
    public static PropertyDescriptor GetPropertyDescriptor(Type pType, string pPropertyPath) {
      if (pType == null || String.IsNullOrEmpty(pPropertyPath)) return null;
      if (pPropertyPath == "__Self") return new AdaptedPropertyDescriptor(pType);
      var pd = PropertyDescriptorList.Get(pType).Find(pPropertyPath);
      if (pd != null || pPropertyPath.IndexOf('.') < 0) return pd;
      try {
        return AdaptedPropertyDescriptor.Get(pType, pPropertyPath);
      } catch (Exception) {
        return null;
      }
    }

    /// <summary>As <see cref="GetPropertyDescriptor(Type,string)"/>, resolving the path through a typed list's descriptors.</summary>
    public static PropertyDescriptor GetPropertyDescriptor(Type pType, ITypedList pTypedList, string pPropertyPath) {
      if (pTypedList == null) return GetPropertyDescriptor(pType, pPropertyPath);
      if (String.IsNullOrEmpty(pPropertyPath)) return null;
      var pd = pTypedList.GetItemProperties(null).Find(pPropertyPath, false);
      if (pd != null || pPropertyPath.IndexOf('.') < 0) return pd;
      try {
        return new AdaptedPropertyDescriptor(GetBindingName(pPropertyPath), pType, pTypedList, pPropertyPath);
      } catch (Exception) {
        return null;
      }
    }
  }

  /// <summary>
  /// A descriptor that shows another descriptor under a different name.
  /// </summary>
  public class PropertyDescriptorDecorator : PropertyDescriptor {
    public PropertyDescriptorDecorator(string pName, PropertyDescriptor pInner) : base(pName, AttributesOf(pInner)) {
      mInner = pInner;
    }
    public PropertyDescriptor InnerDescriptor { get { return mInner; } }
    public override Type ComponentType { get { return mInner.ComponentType; } }
    public override bool IsReadOnly { get { return mInner.IsReadOnly; } }
    public override Type PropertyType { get { return mInner.PropertyType; } }
    public override string DisplayName { get { return mInner.DisplayName; } }
    public override bool CanResetValue(object pComponent) { return mInner.CanResetValue(pComponent); }
    public override object GetValue(object pComponent) { return mInner.GetValue(pComponent); }
    public override void ResetValue(object pComponent) { mInner.ResetValue(pComponent); }
    public override void SetValue(object pComponent, object pValue) { mInner.SetValue(pComponent, pValue); }
    public override bool ShouldSerializeValue(object pComponent) { return mInner.ShouldSerializeValue(pComponent); }

    private static Attribute[] AttributesOf(PropertyDescriptor pDescriptor) {
      var result = new Attribute[pDescriptor.Attributes.Count];
      pDescriptor.Attributes.CopyTo(result, 0);
      return result;
    }
    private readonly PropertyDescriptor mInner;
  }

  /// <summary>
  /// Compares items by one property, in the given direction; nulls sort first.
  /// </summary>
  public class PropertyComparer : System.Collections.IComparer {
    public PropertyComparer(PropertyDescriptor pProperty, ListSortDirection pDirection) {
      mProperty = pProperty;
      mDirection = pDirection;
    }

    public int Compare(object pA, object pB) {
      var result = CompareValues(mProperty.GetValue(pA), mProperty.GetValue(pB));
      return mDirection == ListSortDirection.Ascending ? result : -result;
    }

    internal static int CompareValues(object pA, object pB) {
      if (pA == DBNull.Value) pA = null;
      if (pB == DBNull.Value) pB = null;
      if (pA == null) return pB == null ? 0 : -1;
      if (pB == null) return 1;
      if (pA is IComparable && pA.GetType() == pB.GetType() && !pA.GetType().IsEnum) return ((IComparable)pA).CompareTo(pB);
      return String.Compare(pA.ToString(), pB.ToString(), StringComparison.CurrentCulture);
    }

    private readonly PropertyDescriptor mProperty;
    private readonly ListSortDirection mDirection;
  }

  /// <summary>
  /// A typed <see cref="PropertyComparer"/>.
  /// </summary>
  public class PropertyComparer<T> : IComparer<T> {
    public PropertyComparer(PropertyDescriptor pProperty, ListSortDirection pDirection) {
      mComparer = new PropertyComparer(pProperty, pDirection);
    }
    public PropertyComparer(string pPropertyName, ListSortDirection pDirection)
      : this(PropertyDescriptorFns.GetPropertyDescriptor(typeof(T), pPropertyName), pDirection) { }

    public int Compare(T pA, T pB) { return mComparer.Compare(pA, pB); }

    private readonly PropertyComparer mComparer;
  }
}
