/*
 * Holds a set of property paths, each a list of property names, for navigating entity graphs.
 * Paths are consumed from the front, and each reduction returns a new context rather than changing
 * this one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {

  [DataContract]
  internal class NavigationContext {

    public NavigationContext(List<List<string>> propertyPaths) {
      PropertyPaths = propertyPaths;
    }

    [DataMember]
    public List<List<string>> PropertyPaths { get; set; }

    public IEnumerable<string> PropertyNames {
      get {
        // Example: paths [["Orders","Lines"],["Customer"],[]] give ["Orders","Customer"]; empty
        // paths are skipped.
        return PropertyPaths.Where(propertyNames => propertyNames.Any()).Select(propertyNames => propertyNames[0]).ToList();
      }
    }

    /// <summary>
    /// Example: Reduce("Orders") on [["Orders","Lines"],["Customer"]] gives
    /// [["Lines"],["Customer"]]. Paths that don't start with the name are reused as the same list
    /// instances.
    /// </summary>
    public NavigationContext Reduce(string propertyName) {
      var newList = PropertyPaths.Select(propertyNames => this.ReducePropertyPath(propertyNames, propertyName)).ToList();
      return new NavigationContext(newList);
    }

    public NavigationContext ReduceExcept(string propertyName) {
      // Keeps only the paths that start with the name, without removing it:
      // [["Orders","Lines"],["Customer"]] gives [["Orders","Lines"]].
      var newList = PropertyPaths.Where(propertyNames => propertyNames.Any() && propertyNames[0] == propertyName).ToList();
      return new NavigationContext(newList);
    }

    private List<string> ReducePropertyPath(List<string> propertyNames, string propertyNameToRemove) {
      if (!propertyNames.Any()) {
        return propertyNames;
      }
      if (propertyNames[0] != propertyNameToRemove) {
        return propertyNames;
      }
      return propertyNames.Skip(1).ToList();
    }

  }
}
