using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;

namespace FensaFen.Core.Configuration {
  /// <summary>
  /// Provides a dictionary-like collection of NamedElements, keyed by the NamedElement Name.
  /// </summary>
  public class NamedElementCollection<T> : KeyedCollection<string, T> where T : class, INamedElement {
    /// <summary>
    /// Default constructor
    /// </summary>
    public NamedElementCollection() { }

    /// <summary>
    /// Constructor that initializes the collection with supplied elements.
    /// </summary>
    public NamedElementCollection(IEnumerable<T> keys) {
      // Add throws on a duplicate name, so the source sequence must have unique names. A null
      // sequence throws as well.
      keys.ForEach(k => Add(k));
    }
    
    /// <summary>
    /// Implements the KeyedCollection.GetKeyForItem method - makes use of INamedElement.Name property.
    /// </summary>
    protected override string GetKeyForItem(T item) {
      // The Name must stay fixed while the item is in the collection, or lookups by key will miss
      // it.
      return item.Name;
    }

    /// <summary>
    /// Enables dictionary-like access to items based on their name.
    /// </summary>
    public T this[string name] {
      get {
        if (Contains(name)) {
          return base[name];
        }
        return null;
      }
    }
  }
}
