using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;

namespace FensaFen.Core.Configuration {
  /// <summary>
  /// A collection of simple configuration elements that contain only a <c>Name</c> property.
  /// </summary>
  public class SimpleElementCollection : Collection<string> {
    /// <summary>
    /// Creates an instance of the <c>SimpleElementCollection</c> class.
    /// </summary>
    public SimpleElementCollection() {
    }

    /// <summary>
    /// Creates an instance of the <c>SimpleElementCollection</c> class and populates
    /// it with the strings contained in the supplied IEnumerable. 
    /// </summary>
    /// <param name="strings">The IEnumerable of strings with which to initialize this instance.</param>
    public SimpleElementCollection(IEnumerable<string> strings) {
      // Strings are added in enumeration order; Collection<string> keeps duplicates and nulls as
      // given.
      strings.ForEach(s => Add(s));
    }

    /// <summary>
    /// Creates an instance of the <c>SimpleElementCollection</c> class and populates
    /// it with all the Name values from the supplied IEnumerable of <c>SimpleElement</c>s. 
    /// </summary>
    /// <param name="namedElements">The IEnumerable of <c>SimpleElement</c>s with which to initialize this instance.</param>
    public SimpleElementCollection(IEnumerable<SimpleElement> namedElements) {
      // Collection<string>.Add is used, so each SimpleElement is stored through its conversion to
      // string rather than as an element object.
      namedElements.ForEach(ne => Add(ne));
    }

    /// <summary>
    /// A wrapper around a <c>SimpleElementCollection</c> that can be serialized to and from Xml. 
    /// </summary>
    /// <remarks>
    /// After the wrapper has been modified and the modifications saved, this instance should not be used. 
    /// </remarks>
    public class Wrapper : IEnumerable<SimpleElement> {
      /// <summary>
      /// Creates an instance of the <c>Wrapper</c> class.
      /// </summary>
      public Wrapper() {
        // Starts empty so XmlSerializer can fill it through Add during deserialization.
        WrappedCollection = new SimpleElementCollection();
      }

      /// <summary>
      /// Gets the wrapped SimpleElementCollection
      /// </summary>
      public SimpleElementCollection WrappedCollection { get; internal set; }

      /// <summary>
      /// Adds a new SimpleElement to this collection.
      /// </summary>
      /// <param name="namedElement">The SimpleElement to add</param>
      public void Add(SimpleElement namedElement) {
        // XmlSerializer needs a public Add matching the enumerated type to deserialize an
        // IEnumerable; only the Name is stored.
        WrappedCollection.Add(namedElement.Name);
      }

     /// <summary>
      /// Returns an enumerator that iterates through the SimpleElementCollection.
      /// </summary>
      /// <returns>An enumerator that can be used to iterate through the SimpleElementCollection</returns>
      public IEnumerator<SimpleElement> GetEnumerator() {
        // New SimpleElement objects are created on every pass, so changes made to the yielded
        // elements are not written back to the wrapped strings.
        var e = WrappedCollection.GetEnumerator();
        while (e.MoveNext()) {
          String s = (String)e.Current;
          yield return new SimpleElement(s);
        }
      }

      IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
      }
    }
  }
}
