using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace FensaFen.Util {
  /// <summary>
  /// Builds the <see cref="IPropertyAdapter"/> behind an <see cref="AdaptedPropertyDescriptor"/>:
  /// for a nested property path, a typed list's path, a descriptor, or a getter/setter pair.
  /// </summary>
  public static class PropertyAdapterFactory {

    /// <summary>An adapter over a property path such as "Order.Customer.Name" of the component type.</summary>
    public static IPropertyAdapter GetAdapter(Type pComponentType, string pPropertyPath) {
      var steps = new List<PropertyDescriptor>();
      var type = pComponentType;
      // Each segment is looked up on the type the previous step yields; e.g. "Order.Customer.Name"
      // gives three steps.
      foreach (var name in pPropertyPath.Split('.')) {
        // TypeDescriptor comes first so added or custom descriptors are found, and the name match
        // is case-sensitive. Reflection is the fallback.
        var pd = TypeDescriptor.GetProperties(type).Find(name, false);
        if (pd == null) {
          var pi = ReflectionFns.GetProperty(type, name);
          if (pi == null) throw new ArgumentException("Invalid property path '" + pPropertyPath + "' for type " + pComponentType);
          // Wraps the reflected property as a descriptor so every step is read and written the
          // same way.
          pd = TypeDescriptor.CreateProperty(pi.DeclaringType, pi.Name, pi.PropertyType);
        }
        steps.Add(pd);
        type = DBDataTypeAttribute.GetPropertyType(pd);
      }
      return new PathPropertyAdapter(steps);
    }

    /// <summary>An adapter over a property path resolved through a typed list's descriptors.</summary>
    public static IPropertyAdapter GetAdapter(ITypedList pTypedList, string pPropertyPath) {
      var steps = new List<PropertyDescriptor>();
      // Null asks for the descriptors of the list's items, not those of a nested list.
      var descriptors = pTypedList.GetItemProperties(null);
      foreach (var name in pPropertyPath.Split('.')) {
        // The indexer is case-sensitive. Only the first segment uses the list's own descriptors;
        // later ones use the step type's TypeDescriptor properties.
        var pd = descriptors[name];
        if (pd == null) throw new ArgumentException("Invalid property path: " + pPropertyPath);
        steps.Add(pd);
        descriptors = TypeDescriptor.GetProperties(DBDataTypeAttribute.GetPropertyType(pd));
      }
      return new PathPropertyAdapter(steps);
    }

    public static IPropertyAdapter GetAdapter(PropertyDescriptor pDescriptor) {
      return new PathPropertyAdapter(new List<PropertyDescriptor> { pDescriptor });
    }

    public static IPropertyAdapter GetAdapter(Type pPropertyType, GetterDelegate pGetterDelegate, SetterDelegate pSetterDelegate) {
      return new DelegatePropertyAdapter(pPropertyType, pGetterDelegate, pSetterDelegate);
    }

    /// <summary>Walks the steps; a null on the way gives null (and a set is ignored).</summary>
    private class PathPropertyAdapter : IPropertyAdapter {
      public PathPropertyAdapter(List<PropertyDescriptor> pSteps) { mSteps = pSteps; }

      /// <summary>
      /// Only the last step decides; the steps before it are only read.
      /// </summary>
      public bool ReadOnly { get { return mSteps[mSteps.Count - 1].IsReadOnly; } }

      public object GetValue(object pObject) {
        var value = pObject;
        foreach (var step in mSteps) {
          // DBNull counts as null, so a path across an empty database value gives null instead of
          // failing at the next step.
          if (value == null || value == DBNull.Value) return null;
          value = step.GetValue(value);
        }
        return value;
      }

      public void SetValue(object pObject, object pValue) {
        var owner = pObject;
        // Walks to the owner of the last property, reading every step except the last.
        for (var i = 0; i < mSteps.Count - 1; i++) {
          if (owner == null) return;
          owner = mSteps[i].GetValue(owner);
        }
        // A null owner drops the value without an error.
        if (owner != null) mSteps[mSteps.Count - 1].SetValue(owner, pValue);
      }

      public Type GetPropertyType() { return DBDataTypeAttribute.GetPropertyType(mSteps[mSteps.Count - 1]); }

      private readonly List<PropertyDescriptor> mSteps;
    }

    private class DelegatePropertyAdapter : IPropertyAdapter {
      public DelegatePropertyAdapter(Type pType, GetterDelegate pGetter, SetterDelegate pSetter) {
        mType = pType;
        mGetter = pGetter;
        mSetter = pSetter;
      }
      public bool ReadOnly { get { return mSetter == null; } }
      /// <summary>
      /// A missing getter reads as null.
      /// </summary>
      public object GetValue(object pObject) { return mGetter == null ? null : mGetter(pObject); }
      public void SetValue(object pObject, object pValue) {
        // Unlike the path adapter, which ignores a set through a null, a missing setter throws.
        if (mSetter == null) throw new InvalidOperationException("This property is read-only");
        mSetter(pObject, pValue);
      }
      public Type GetPropertyType() { return mType; }

      private readonly Type mType;
      private readonly GetterDelegate mGetter;
      private readonly SetterDelegate mSetter;
    }
  }

  /// <summary>
  /// An adapter whose value is the object itself (the "__Self" property).
  /// </summary>
  public class SelfPropertyAdapter : IPropertyAdapter {
    public SelfPropertyAdapter(Type pType) { mType = pType; }
    public bool ReadOnly { get { return true; } }
    public object GetValue(object pObject) { return pObject; }
    public void SetValue(object pObject, object pValue) { throw new InvalidOperationException("The object itself cannot be set"); }
    public Type GetPropertyType() { return mType; }
    private readonly Type mType;
  }
}
