/*
 * Keeps named configuration items as plain strings. SimpleElement holds one Name and converts
 * implicitly to and from string. SimpleElementCollection stores only the names, and its Wrapper
 * presents them as SimpleElement objects. Wrapper.Add keeps just the name, and each enumeration
 * creates new elements, so edits to an enumerated element never reach the collection.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace FensaFen.Core.Configuration {

  /// <summary>
  /// Base class for an element that has a Name property, that can be serialized,
  /// and that implements <see cref="INamedElement"/> interface
  /// </summary>
  public class SimpleElement : INamedElement {

    public SimpleElement() {
    }

    public SimpleElement(string name) {
      Name = name;
    }

    /// <summary>
    /// Lets a bare string stand wherever a SimpleElement is expected; a null string gives an
    /// element whose Name is null.
    /// </summary>
    public static implicit operator SimpleElement(string s){
      return new SimpleElement(s);
    }

    /// <summary>
    /// The collection constructor relies on this to store each element as its name; converting a
    /// null element throws NullReferenceException.
    /// </summary>
    public static implicit operator string(SimpleElement nc) {
      return nc.Name;
    }

    [XmlAttribute("name")]
    [System.ComponentModel.Description("Name")]
    public string Name { get; set; }

    public override string ToString() {
      return Name;
    }
  }

  public class SimpleElementCollection : Collection<string> {
    public SimpleElementCollection() {
    }

    public SimpleElementCollection(IEnumerable<string> strings) {
      strings.ForEach(s => Add(s));
    }

    public SimpleElementCollection(IEnumerable<SimpleElement> namedElements) {
      namedElements.ForEach(ne => Add(ne));
    }

    public class Wrapper : IEnumerable<SimpleElement> {

      public Wrapper() {
        WrappedCollection = new SimpleElementCollection();
      }

      public SimpleElementCollection WrappedCollection { get; internal set; }

      public void Add(SimpleElement namedElement) {
        WrappedCollection.Add(namedElement.Name);
      }

      public IEnumerator<SimpleElement> GetEnumerator() {
        foreach (string s in WrappedCollection) {
          yield return new SimpleElement(s);
        }
      }

      IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
      }
    }
  }
}
