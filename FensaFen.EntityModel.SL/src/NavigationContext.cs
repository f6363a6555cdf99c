using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {
  [DataContract]
  internal class NavigationContext {

    public NavigationContext(List<List<String>> propertyPaths) {
      this.PropertyPaths = propertyPaths;
    }

    [DataMember]
    public List<List<String>> PropertyPaths {
      get;
      set;
    }

    // can be called on client or server.
    public IEnumerable<String> PropertyNames {
      get {
        // Empty paths are skipped, so the result can be shorter than PropertyPaths; e.g.
        // [["A","B"],[],["C"]] gives ["A","C"].
        return (PropertyPaths.Where(propertyNames => propertyNames.Any())
                          .Select(propertyNames => propertyNames[0])
                          .ToList());     
      }
    }

    /// <summary>
    /// Returns a NavigationContext with all property paths that start with the given propertyName reduced by that first component.
    /// </summary>

    public NavigationContext Reduce(String propertyName) {
      // Keeps every path, including empty and non-matching ones; only matching paths lose their
      // first element. E.g. Reduce("A") on [["A","B"],["C"]] gives [["B"],["C"]].
      var reducedPropertyPaths = PropertyPaths
        .Select(propertyNames => ReducePropertyPath(propertyNames, propertyName))
        .ToList();
      return new NavigationContext(reducedPropertyPaths);
    }

    /// <summary>
    /// Returns a NavigationContext with only the property paths whose first component matches.
    /// </summary>
    /// <param name="propertyName">The first component of property paths to keep</param>
    public NavigationContext ReduceExcept(String propertyName) {
      // Non-matching and empty paths are dropped; the kept paths are not shortened.
      var reducedPropertyPaths = PropertyPaths.Where(propertyNames=>propertyNames.Any() && propertyNames[0]==propertyName)
        .ToList();
      return new NavigationContext(reducedPropertyPaths);
    }

    // this doesn't actually modify either propertyNames or any of the elements within propertNames.  It just creates a new list that is rooted at the 2nd element.
    private List<String> ReducePropertyPath(List<String> propertyNames, String propertyNameToRemove) {

      if (!propertyNames.Any()) {
        return propertyNames;
      } 
      if (propertyNames[0] != propertyNameToRemove) {
        return propertyNames;
      }
      // A path of just the removed name becomes empty and is then ignored by PropertyNames.
      return propertyNames.Skip(1).ToList();
    }

  }
}
