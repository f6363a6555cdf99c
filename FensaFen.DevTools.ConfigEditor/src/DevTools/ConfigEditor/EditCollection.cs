/*
 * Wraps an arbitrary source collection as an observable list of CollectionItem wrappers for the
 * editor, and writes edits back to the source by reflection. The constructor finds the element
 * type, then looks up a parameterless constructor and Clear and Add methods on the collection,
 * plus string or parameterless constructors and a Name property on the element. Anything not found
 * stays null. AddNewItem creates a uniquely named element through these members. UpdateSource
 * copies the wrapper list back, either by clearing and refilling the existing collection or by
 * building a new one. Each CollectionItem reads and writes its element's text through a Name
 * property when one exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using FensaFen.Core.Reflection;

namespace FensaFen.DevTools.ConfigEditor {
  public class EditCollection: ObservableCollection<CollectionItem> {
    private IEnumerable _sourceCollection;
    private Type _elementType = null;
    private Type _collectionType = null;
    private ConstructorInfo _defaultConstructor;
    private MethodInfo _clearMethod;
    private MethodInfo _addMethod;
    private MethodInfo _stringAddMethod;
    private ConstructorInfo _defaultElementConstructor;
    private ConstructorInfo _stringElementConstructor;
    private PropertyInfo _elementNameProperty;

    public EditCollection(IEnumerable sourceCollection) {
      // With a null source, every reflected member stays null, the list stays empty and
      // UpdateSource does nothing.
      if (sourceCollection != null) {
        _sourceCollection = sourceCollection;
        _collectionType = sourceCollection.GetType();
        _elementType = GetElementType();
        ReflectMethods();
        sourceCollection.Cast<Object>().ForEach(o => this.Add(new CollectionItem(this, o)));
      }
    }

    private Type GetElementType() {
      Type elementType = TypeFns.GetElementType(_collectionType);
      // When TypeFns finds no element type, the collection type itself stands in for it, so
      // _elementType is set whenever a source was given.
      if (elementType == null) return _collectionType;
      else return elementType;
    }

    private void ReflectMethods() {
      _defaultConstructor = _collectionType.GetConstructor(Type.EmptyTypes);
      _clearMethod = _collectionType.GetMethod("Clear", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
      // The string Add overload is looked up whatever the element type is; FillCollection uses it
      // only when no typed Add exists.
      _stringAddMethod = _collectionType.GetMethod("Add", new Type[] { typeof(String) });
      if (_elementType != null) {
        _addMethod = _collectionType.GetMethod("Add", new Type[] { _elementType });
        _defaultElementConstructor = _elementType.GetConstructor(Type.EmptyTypes);
        _stringElementConstructor = _elementType.GetConstructor(new Type[] { typeof(String) });
        _elementNameProperty = _elementType.GetProperty("Name");
      }
    }

    public IEnumerable Source {
      get { return _sourceCollection; }
    }

    public void AddNewItem() {
      String uniqueName = MakeUniqueName();
      Object newSourceItem = CreateNewSourceItem(uniqueName);
      if (newSourceItem != null) {
        CollectionItem newItem = new CollectionItem(this, newSourceItem);
        this.Add(newItem);
      }
    }

    private string MakeUniqueName() {
      int nameSuffix = 0;
      String prospectiveName = "NewItem";
      // Tries NewItem, then NewItem1, NewItem2 and so on. For example, with NewItem and NewItem1
      // already present, the result is NewItem2.
      while (CollectionContains(prospectiveName)) {
        prospectiveName = "NewItem" + (++nameSuffix).ToString();
      }
      return prospectiveName;
    }

    private bool CollectionContains(String name) {
      return this.Any(ci => ci.StringValue == name);
    }

    /// <summary>
    /// A string constructor is preferred. Otherwise a parameterless constructor is used and the
    /// name goes into a Name property if there is one. If neither exists, the name string itself
    /// becomes the element.
    /// </summary>
    private Object CreateNewSourceItem(String name) {
      Object val = name;
      if (_elementType != null) {
        if ((_stringElementConstructor != null) && (!String.IsNullOrEmpty(name))) {
          val = _stringElementConstructor.Invoke(new Object[] { name });
        } else if (_defaultElementConstructor != null) {
          val = _defaultElementConstructor.Invoke((Object[])null);
          if (val != null) {
            if (_elementNameProperty != null)
              _elementNameProperty.SetValue(val, name, Type.EmptyTypes);
          }
        }
      }
      return val;  
    }

    public void UpdateSource() {
      if (_collectionType != null && _elementType != null) {
        if (_clearMethod != null) {
          // Clears the source in place and re-adds the wrappers' values in list order, so the same
          // collection instance holds the edits.
          _clearMethod.Invoke(_sourceCollection, null);
          FillCollection();
        } else {
          CreateNewCollection();
        }
      }
    }

    private void FillCollection() {
      if (_addMethod != null) {
        this.ForEach(ci => _addMethod.Invoke(_sourceCollection, new object[] { ci.Value }));
      } else if (_stringAddMethod != null) {
        this.ForEach(ci => _stringAddMethod.Invoke(_sourceCollection, new object[] { ci.StringValue }));
      }
    }

    private void CreateNewCollection() {
      if (_collectionType.IsArray) {
        // Arrays get a fresh array sized to Count that replaces the source, so callers must read
        // Source again to see the result.
        Array newArray = Array.CreateInstance(_elementType, this.Count);
        for (int i = 0; i < this.Count; i++) newArray.SetValue(this[i].Value, i);
        this._sourceCollection = newArray;
      } else if (_defaultConstructor != null) {
        // If the new object is not an ICollection, the cast gives null and that null becomes the
        // source.
        this._sourceCollection = _defaultConstructor.Invoke(null) as ICollection;
        FillCollection();
      }
    }
  }

  public class CollectionItem {
    private EditCollection _collection;
    private Object _source;
    private String _stringValue;

    public CollectionItem(EditCollection collection, Object source) {
      _collection = collection;
      _source = source;
    }

    /// <summary>
    /// Reads Name from the element on every call rather than trusting the cached field, and falls
    /// back to ToString when there is no Name property.
    /// </summary>
    public String StringValue {
      get {
        PropertyInfo nameInfo = _source.GetType().GetProperty("Name");
        if (nameInfo != null) {
          _stringValue = Convert.ToString(nameInfo.GetValue(_source, null));
        } else {
          _stringValue = _source.ToString();
        }
        return _stringValue;
      }
      set {
        _stringValue = value;
        // For a string element, the wrapper swaps in the new string because strings cannot be
        // changed in place; the source collection only gets it after UpdateSource.
        if (_source.GetType().IsAssignableFrom(typeof(String))) {
          _source = _stringValue;
        } else {
          PropertyInfo nameInfo = _source.GetType().GetProperty("Name");
          if (nameInfo != null) {
            nameInfo.SetValue(_source, _stringValue, null);
          }
        }  
      }
    }

    public Object Value {
      get { return _source; }
    }
  }

  
}
